/*
 * Builds, in code, the visual tree for one month entry in a calendar list: a one-unit divider over
 * a 52-unit row holding an entry-count badge and the month name. Each element binds to the item's
 * IsSelected, HasEntries, EntryCountText and Name properties. Colours come from ThemeResource,
 * which looks in the page's resources first and then the application's. A tap passes the bound
 * item to the page's OnCalendarMonthSelected handler.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Graphics;

namespace VelriLia;

public partial class MainPage
{
    private sealed partial class CalendarMonthTemplate
    {
        /// <summary>
        /// Each call returns a new, independent tree, so every list item gets its own elements and
        /// bindings.
        /// </summary>
        internal object CreateContent()
        {
            var root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(new GridLength(1)),
                    new RowDefinition(new GridLength(52))
                }
            };

            // Sits alone in row 0, whose height of 1 matches this request, so it draws as a thin
            // separator line.
            var divider = new BoxView { HeightRequest = 1 };
            divider.SetAppThemeColor(BoxView.ColorProperty, ThemeResource("Divider"), ThemeResource("DividerDark"));
            root.Children.Add(divider);

            var row = new Grid
            {
                Padding = new Thickness(16, 0),
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(48)),
                    new ColumnDefinition(GridLength.Star)
                }
            };
            // Places the content below the divider; without this it would overlap row 0.
            Grid.SetRow(row, 1);

            // While the item's IsSelected matches "True", the setter below replaces the row
            // background with a light or dark highlight.
            var selectedTrigger = new DataTrigger(typeof(Grid))
            {
                Binding = new Binding("IsSelected"),
                Value = "True"
            };
            var selectedSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
            // A Setter cannot take SetAppThemeColor, so its value is an app-theme binding built by
            // ThemeBinding.
            selectedSetter.Value = ThemeBinding(selectedSetter, Color.FromArgb("#EFF8FD"), Color.FromArgb("#243440"));
            selectedTrigger.Setters.Add(selectedSetter);
            row.Triggers.Add(selectedTrigger);

            var tap = new TapGestureRecognizer();
            // The "." path binds the whole item, so the handler receives the tapped month as the
            // command parameter.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            tap.Tapped += page.OnCalendarMonthSelected;
            row.GestureRecognizers.Add(tap);

            var badge = new Border
            {
                WidthRequest = 30,
                HeightRequest = 22,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 7 },
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Hides the badge for months whose HasEntries is false, leaving column 0 empty.
            badge.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasEntries"));
            badge.SetAppThemeColor(VisualElement.BackgroundColorProperty, ThemeResource("PrimarySoft"), Color.FromArgb("#173C49"));

            var countLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            countLabel.SetBinding(Label.TextProperty, new Binding("EntryCountText"));
            countLabel.SetAppThemeColor(Label.TextColorProperty, ThemeResource("Primary"), ThemeResource("PrimaryDark"));
            badge.Content = countLabel;
            row.Children.Add(badge);

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(nameLabel, 1);
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            row.Children.Add(nameLabel);

            root.Children.Add(row);
            return root;
        }

        /// <summary>
        /// Returns null when the key is missing in both places or its value is not a Color.
        /// </summary>
        private Color ThemeResource(string key)
        {
            if (page.Resources.TryGetValue(key, out var value))
                return value as Color;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as Color;
            return null;
        }

        /// <summary>
        /// Gives the AppThemeBinding markup extension a value target naming the setter and its
        /// Value property, then returns the binding it produces for that target.
        /// </summary>
        private BindingBase ThemeBinding(Setter setter, object light, object dark)
        {
            var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
            var services = new XamlServiceProvider(page);
            var target = new SimpleValueTargetProvider(new object[] { setter }, typeof(Setter).GetProperty(nameof(Setter.Value)), System.Array.Empty<INameScope>(), page);
            services.Add(typeof(IProvideValueTarget), target);
            return ((IMarkupExtension<BindingBase>)extension).ProvideValue(services);
        }
    }
}
