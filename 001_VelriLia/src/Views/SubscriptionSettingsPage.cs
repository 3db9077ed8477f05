/*
 * Builds a settings page that shows a monthly price estimate from the user's choices. Every option
 * row pairs an icon, a title, a muted price detail and an info button with either a numeric
 * counter, a toggle or a static badge. Counters and toggles write straight into the single
 * _estimate model through delegates, then call RefreshEstimate, which reads the model back to
 * rewrite the total, assistant and storage labels. The constructor also calls RefreshEstimate once
 * at the end, and the subscribe button is built disabled.
 */
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class SubscriptionSettingsPage : EmbeddedSettingsPage
{
    /// <summary>
    /// Shared model that every counter and switch writes into; RefreshEstimate is the only code
    /// here that reads its totals back.
    /// </summary>
    private readonly Models.SubscriptionEstimate _estimate = new();
    /// <summary>
    /// These labels start empty and only RefreshEstimate sets their text; the first counter built
    /// already calls it during construction.
    /// </summary>
    private readonly Label _total = DocumentUi.Text("", 20, true);
    private readonly Label _assistantCost = DocumentUi.Text("", 12);
    private readonly Label _storageCost = DocumentUi.Text("", 12);

    public SubscriptionSettingsPage()
    {
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        // The back button sits in an Auto column and the title takes the remaining Star width.
        var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
        RegisterHeader(header);
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await CloseSettingsAsync()));
        header.Add(DocumentUi.PageTitle(L.Get("SubscriptionTitle")), 1, 0);

        var content = new VerticalStackLayout { Padding = new Thickness(16, 0, 16, 16), Spacing = 10 };
        var preview = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        preview.Add(DocumentUi.Text(L.Get("SubscriptionPreviewShort"), 12));
        preview.Add(Hint(L.Get("SubscriptionTitle"), L.Get("SubscriptionPreviewHint")), 1, 0);
        content.Add(preview);
        var options = new VerticalStackLayout { Spacing = 0 };
        // Each counter gets its own step and upper bound: development support moves by 10 up to
        // int.MaxValue, paid assistant requests by 10 up to 300, and extra storage by 1.
        AddOption(Option(ThinIcon.Heart, L.Get("SubscriptionDevelopmentSupport"), DocumentUi.Text(L.Get("SubscriptionDevelopmentSupportAnyAmount"), 12), L.Get("SubscriptionDevelopmentSupportHint"), Counter(L.Get("SubscriptionDevelopmentSupportAmount"), () => _estimate.DevelopmentSupportRubles, value => _estimate.DevelopmentSupportRubles = value, 10, int.MaxValue)));
        AddOption(Option(ThinIcon.Assistant, L.Get("SubscriptionAssistant"), _assistantCost, HelpText("SubscriptionAssistantFree", "SubscriptionAssistantPaid", "SubscriptionAssistantOrder"), Counter(L.Get("SubscriptionPaidRequests"), () => _estimate.AssistantRequests, value => _estimate.AssistantRequests = value, 10, 300)));
        AddOption(Option(ThinIcon.Translate, L.Get("SubscriptionTranslation"), DocumentUi.Text(L.F("SubscriptionElratraPrice", 50m), 12), HelpText("SubscriptionTranslationFree", "SubscriptionPriorityHint"), Priority(L.Get("SubscriptionElratraPriority"), value => _estimate.TranslationPriority = value)));
        var unavailable = DocumentUi.Text(L.Get("SubscriptionUnavailable"), 11);
        Muted(unavailable);
        var unavailableBadge = new Border
        {
            Content = unavailable,
            Padding = new Thickness(8, 5),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
        };
        unavailableBadge.SetAppThemeColor(Border.BackgroundColorProperty, Color.FromArgb("#D7E7F0"), Color.FromArgb("#1B2C36"));
        // The badge fills the control column, so this row has no input and never changes the
        // estimate.
        AddOption(Option(ThinIcon.Translate, L.Get("SubscriptionYandexShort"), DocumentUi.Text(L.F("SubscriptionYandexCompactPrice", 3m), 12), HelpText("SubscriptionYandexPrice", "SubscriptionYandexUnavailable"), unavailableBadge));
        AddOption(Option(ThinIcon.ShieldBug, L.Get("SubscriptionAntivirus"), PriorityPrice(), HelpText("SubscriptionAntivirusFree", "SubscriptionPriorityHint"), Priority(L.Get("SubscriptionAntivirus"), value => _estimate.AntivirusPriority = value)));
        AddOption(Option(ThinIcon.Cloud, L.Get("SubscriptionStorage"), _storageCost, HelpText("SubscriptionStoragePrice", "SubscriptionStorageCounterHint"), Counter(L.Get("SubscriptionExtraStorage"), () => _estimate.ExtraStorageGb, value => _estimate.ExtraStorageGb = value, 1, int.MaxValue)));
        AddOption(Option(ThinIcon.Document, L.Get("SubscriptionFiles"), PriorityPrice(), HelpText("SubscriptionFilesFree", "SubscriptionPriorityHint"), Priority(L.Get("SubscriptionFiles"), value => _estimate.PreviewPriority = value)));
        content.Add(DocumentUi.Card(options));

        var footer = new VerticalStackLayout { Padding = new Thickness(16, 8, 16, 12), Spacing = 8 };
        var total = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        total.Add(DocumentUi.Text(L.Get("SubscriptionMonthlyTotal"), 13));
        total.Add(_total, 1, 0);
        footer.Add(total);
        var separator = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 0, 0, 4) };
        separator.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D2DFE8"), Color.FromArgb("#354B59"));
        // Inserting at index 0 after the total row was added places the separator above the total.
        footer.Insert(0, separator);
        // The action does nothing and the button is disabled and dimmed, so the footer can only
        // display the total.
        var subscribe = DocumentUi.Button(L.Get("SubscriptionUnavailable"), () => { }, true);
        subscribe.IsEnabled = false;
        subscribe.Opacity = .55;
        footer.Add(subscribe);

        // Header and footer rows are Auto and the middle row is Star, so only the option list
        // scrolls while the total stays pinned at the bottom.
        var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        root.Add(header);
        root.Add(new ScrollView { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Default }, 0, 1);
        root.Add(footer, 0, 2);
        Content = root;
        RefreshEstimate();

        // Adds a thin themed divider before every option except the first, so dividers appear only
        // between rows.
        void AddOption(View option)
        {
            if (options.Count > 0)
            {
                var optionSeparator = new BoxView { HeightRequest = 1, Margin = new Thickness(12, 0) };
                optionSeparator.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D2DFE8"), Color.FromArgb("#354B59"));
                options.Add(optionSeparator);
            }
            options.Add(option);
        }
    }

    /// <summary>
    /// Localizes each key and joins the results with a blank line between them; two keys give
    /// paragraph one, an empty line, then paragraph two.
    /// </summary>
    private static string HelpText(params string[] keys) => string.Join("\n\n", keys.Select(L.Get));

    /// <summary>
    /// Turns the icon button into a fixed 40x40 target and, when its content is a ThinIconView,
    /// shrinks the glyph to 16 and recolours it per theme. Tapping opens an alert titled with the
    /// option name that shows the help text.
    /// </summary>
    private Border Hint(string title, string message)
    {
        var button = DocumentUi.IconButton(ThinIcon.Info, L.F("SubscriptionDetails", title), async () => await AppDialogs.AlertAsync(DialogOwner, title, message, L.Get("S1226")));
        var border = button;
        border.WidthRequest = border.HeightRequest = 40;
        if (button.Content is ThinIconView icon)
        {
            icon.WidthRequest = icon.HeightRequest = 16;
            icon.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#405F70"), Color.FromArgb("#A6BDCA"));
        }
        return border;
    }

    private static void Muted(Label label) => label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#405F70"), Color.FromArgb("#B8CCD7"));

    /// <summary>
    /// Columns are fixed at 28, Star, 40 and 126, so only the text column absorbs width changes;
    /// the 126 column fits the 124-wide counter as well as the 44-wide switches. Callers pass
    /// unstyled detail labels, and Muted recolours them here.
    /// </summary>
    private Grid Option(ThinIcon icon, string title, Label detail, string help, View control)
    {
        var text = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };
        var titleLabel = DocumentUi.Text(title, 14, true);
        titleLabel.LineBreakMode = LineBreakMode.WordWrap;
        text.Add(titleLabel);
        Muted(detail);
        text.Add(detail);
        var grid = new Grid
        {
            Padding = new Thickness(10, 12),
            ColumnSpacing = 4,
            MinimumHeightRequest = 72,
            ColumnDefinitions = { new ColumnDefinition(28), new ColumnDefinition(GridLength.Star), new ColumnDefinition(40), new ColumnDefinition(126) }
        };
        grid.Add(new ThinIconView { Icon = icon, WidthRequest = 20, HeightRequest = 20, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center });
        grid.Add(text, 1, 0);
        grid.Add(Hint(title, help), 2, 0);
        // Alignment is overwritten so every control hugs the right edge and is centred vertically,
        // whatever its own settings were.
        control.HorizontalOptions = LayoutOptions.End;
        control.VerticalOptions = LayoutOptions.Center;
        grid.Add(control, 3, 0);
        return grid;
    }

    private static Label PriorityPrice() => DocumentUi.Text(L.F("SubscriptionPriorityCompactPrice", 50m), 12);

    /// <summary>
    /// The switch's accessible description is the option title, because the switch itself has no
    /// visible label.
    /// </summary>
    private Switch Priority(string title, Action<bool> changed)
    {
        var toggle = new Switch { OnColor = ThemeService.Accent, WidthRequest = 44, MinimumWidthRequest = 0, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End };
        SemanticProperties.SetDescription(toggle, title);
        // The model is updated before RefreshEstimate runs, so the refreshed total already
        // includes the new toggle state.
        toggle.Toggled += (_, args) => { changed(args.Value); RefreshEstimate(); };
        return toggle;
    }

    /// <summary>
    /// Builds a minus, entry and plus field bound to one model value through get and set. Every
    /// change path ends in Refresh, which keeps the entry text, the enabled state of both buttons
    /// and the estimate labels in step with the model.
    /// </summary>
    private View Counter(string title, Func<int> get, Action<int> set, int step, int maximum)
    {
        // updating is raised while Refresh rewrites the entry text, so the TextChanged handler
        // ignores that programmatic change and does not feed it back into set.
        var updating = false;
        Entry? entry = null;
        Button? minus = null, plus = null;

        // With replaceText false the user's partial input, such as an empty field, stays on screen
        // while button states and the estimate still update. Minus is disabled at 0 and plus at
        // maximum.
        void Refresh(bool replaceText)
        {
            updating = true;
            if (replaceText && entry != null) entry.Text = get().ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (minus != null) minus.IsEnabled = get() > 0;
            if (plus != null) plus.IsEnabled = get() < maximum;
            updating = false;
            RefreshEstimate();
        }

        // The sum is computed in long before clamping so a step past int.MaxValue cannot wrap
        // negative; for example 295 plus 10 with maximum 300 gives 300, and 5 minus 10 gives 0.
        void Adjust(int direction)
        {
            set((int)Math.Clamp((long)get() + (long)direction * step, 0, maximum));
            Refresh(true);
        }

        // int.MaxValue has 10 digits, so the length cap allows every int value; a 10-digit value
        // above int.MaxValue still fails the parse below and is reverted.
        entry = new Entry { Keyboard = Keyboard.Numeric, Text = "0", FontSize = 14, MaxLength = 10, HorizontalTextAlignment = TextAlignment.Center, BackgroundColor = Colors.Transparent, VerticalTextAlignment = TextAlignment.Center, HeightRequest = 44, MinimumWidthRequest = 0, ReturnType = ReturnType.Done };
        entry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        SemanticProperties.SetDescription(entry, title);
        minus = CounterButton("−", () => Adjust(-1));
        plus = CounterButton("+", () => Adjust(1));
        foreach (var button in new[] { minus, plus })
        {
            button.Padding = 0;
            button.WidthRequest = 40;
            button.MinimumWidthRequest = 0;
            button.FontSize = 18;
            button.BackgroundColor = Colors.Transparent;
            button.SetAppThemeColor(Button.TextColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        }
        SemanticProperties.SetDescription(minus, L.F("SubscriptionDecrease", title));
        SemanticProperties.SetDescription(plus, L.F("SubscriptionIncrease", title));

        var field = new Grid { WidthRequest = 124, HeightRequest = 44, ColumnSpacing = 0, ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star), new ColumnDefinition(40) } };
        field.Add(minus);
        field.Add(entry, 1, 0);
        field.Add(plus, 2, 0);

        // Empty text counts as 0 but leaves the field empty. NumberStyles.None accepts only
        // digits, so input such as -3, a leading space or 1,000 fails the parse, and Refresh(true)
        // puts back the current value.
        entry.TextChanged += (_, args) =>
        {
            if (updating) return;
            if (string.IsNullOrEmpty(args.NewTextValue)) set(0);
            else if (int.TryParse(args.NewTextValue, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value)) set(value);
            else { Refresh(true); return; }
            Refresh(false);
        };
        // Leaving the field or pressing Done rewrites it from the model, so an emptied field shows
        // 0 again.
        entry.Unfocused += (_, _) => Refresh(true);
        entry.Completed += (_, _) => { Refresh(true); entry.Unfocus(); };
        // Sets the initial text and button states, so minus starts disabled when the value is 0.
        Refresh(true);

        var border = new Border { Content = field, StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 }, VerticalOptions = LayoutOptions.Center };
        border.SetAppThemeColor(Border.BackgroundColorProperty, Color.FromArgb("#F2F8FC"), Color.FromArgb("#192C37"));
        border.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#BED1DE"), Color.FromArgb("#415967"));
        return border;
    }

    /// <summary>
    /// Every common visual state gets a transparent background, so pressing, hovering or focusing
    /// never paints a highlight. Only the Disabled state changes the look, dropping opacity to
    /// 0.35.
    /// </summary>
    private static Button CounterButton(string text, Action clicked)
    {
        var button = new Button { Text = text, HeightRequest = 44, CornerRadius = 0, BorderWidth = 0 };
        var group = new VisualStateGroup { Name = "CommonStates" };
        foreach (var stateName in new[] { "Normal", "Disabled", "PointerOver", "Pressed", "Focused" })
        {
            var state = new VisualState { Name = stateName };
            state.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
            state.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = stateName == "Disabled" ? .35 : 1.0 });
            group.States.Add(state);
        }
        VisualStateManager.SetVisualStateGroups(button, new VisualStateGroupList { group });
        button.Clicked += (_, _) => clicked();
        return button;
    }

    /// <summary>
    /// Rewrites the three computed labels from the model: the total per month, a fixed assistant
    /// unit price of 1, and the total gigabytes with their storage cost.
    /// </summary>
    private void RefreshEstimate()
    {
        _total.Text = L.F("SubscriptionPerMonth", _estimate.Total);
        _assistantCost.Text = L.F("SubscriptionAssistantCompactPrice", 1m);
        _storageCost.Text = L.F("SubscriptionStorageCompactPrice", _estimate.TotalStorageGb, _estimate.StorageCost);
    }
}
