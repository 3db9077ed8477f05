/*
 * Builds two kinds of row views in code: rule-group rows and sender-suggestion rows. Each row
 * takes its text from properties of its binding context and hands that same object to a tap
 * handler. Theme colors come from FindThemeResource, which looks in the page's resources before
 * the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    private View CreateRuleGroupItemView()
    {
        var tapGesture = new TapGestureRecognizer();
        // The "." path binds the row's whole binding context, so the tapped item itself travels to
        // OnManageRuleGroupTapped as the gesture's parameter.
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        tapGesture.Tapped += OnManageRuleGroupTapped;

        // Three columns: a fixed 20-unit icon slot, a star column taking the remaining width for
        // text, and a fixed 20-unit chevron slot; rows never shrink below 52 units high.
        var rowGrid = new Grid
        {
            Padding = new Thickness(18, 7),
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(20, GridUnitType.Absolute)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(20, GridUnitType.Absolute))),
            ColumnSpacing = 8,
            MinimumHeightRequest = 52
        };
        // The tap is attached to the whole grid. The text stack and chevron are input-transparent,
        // so taps on them fall through to this recognizer.
        rowGrid.GestureRecognizers.Add(tapGesture);

        var folderIcon = new ThinIconView
        {
            WidthRequest = 20,
            HeightRequest = 20,
            VerticalOptions = LayoutOptions.Center
        };
        folderIcon.SetValue(ThinIconView.IconProperty, ThinIcon.RuleFolder);
        // The first color applies in the light theme and the second in the dark theme.
        folderIcon.SetAppThemeColor(ThinIconView.IconColorProperty, (Color)FindThemeResource("TextPrimary"), Colors.White);
        rowGrid.Children.Add(folderIcon);

        var textStack = new VerticalStackLayout
        {
            Spacing = 1,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
        Grid.SetColumn(textStack, 1);

        var folderNameLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        folderNameLabel.SetBinding(Label.TextProperty, new Binding("FolderName"));
        textStack.Children.Add(folderNameLabel);

        var ruleCountLabel = new Label
        {
            FontSize = 12
        };
        ruleCountLabel.SetBinding(Label.TextProperty, new Binding("RuleCountText"));
        ruleCountLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        textStack.Children.Add(ruleCountLabel);

        rowGrid.Children.Add(textStack);

        var chevronIcon = new ThinIconView
        {
            WidthRequest = 18,
            HeightRequest = 18,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
        Grid.SetColumn(chevronIcon, 2);
        chevronIcon.SetValue(ThinIconView.IconProperty, ThinIcon.ChevronRight);
        chevronIcon.SetAppThemeColor(ThinIconView.IconColorProperty, (Color)FindThemeResource("TextPrimary"), Colors.White);
        rowGrid.Children.Add(chevronIcon);

        var divider = new BoxView
        {
            HeightRequest = 1
        };
        divider.SetAppThemeColor(BoxView.ColorProperty, (Color)FindThemeResource("Divider"), (Color)FindThemeResource("DividerDark"));

        // The divider sits outside the padded grid, so it spans the row's full width.
        var root = new VerticalStackLayout
        {
            Spacing = 0
        };
        root.Children.Add(rowGrid);
        root.Children.Add(divider);
        return root;
    }

    /// <summary>
    /// A single-cell row with one truncating label. Its tap passes the bound item to
    /// OnSenderSuggestionTapped, the same way rule-group rows do.
    /// </summary>
    private View CreateSenderSuggestionItemView()
    {
        var tapGesture = new TapGestureRecognizer();
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        tapGesture.Tapped += OnSenderSuggestionTapped;

        var rowGrid = new Grid
        {
            Padding = new Thickness(10, 6)
        };
        rowGrid.GestureRecognizers.Add(tapGesture);

        var displayLabel = new Label
        {
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        displayLabel.SetBinding(Label.TextProperty, new Binding("DisplayText"));
        rowGrid.Children.Add(displayLabel);

        return rowGrid;
    }

    /// <summary>
    /// Page-level entries take precedence over application-level ones with the same key. When
    /// neither dictionary has the key, the result is null, and callers cast that straight to Color.
    /// </summary>
    private object FindThemeResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }
}
