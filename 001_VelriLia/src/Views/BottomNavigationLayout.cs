/*
 * Rearranges a bottom navigation grid to the saved section order and visibility, and adds home and
 * help items when the grid lacks them. Items are matched to sections by the icon in each stack. As
 * a result, Apply can run at any time and always recomputes the columns from the grid's current
 * children. Attach applies once right away. The first time for a grid, it also subscribes to
 * settings changes while the grid is loaded, and each change reapplies on the main thread.
 */
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>
/// Applies the user's order and visibility (BottomNavigationSettings) to a bottom navigation grid.
/// Items are found by their icon; home and help, which the panels do not build, are added here and
/// raise the static requests.
/// </summary>
public static class BottomNavigationLayout
{
    public static event Action? HomeRequested;
    public static event Action? HelpRequested;

    /// <summary>
    /// Unlisted ids share the help icon, so Items maps such stacks to the first default section
    /// with that icon.
    /// </summary>
    public static ThinIcon Icon(string id) => id switch
    {
        "home" => ThinIcon.Home,
        "settings" => ThinIcon.Settings,
        "mail" => ThinIcon.Mail,
        "calendar" => ThinIcon.Calendar,
        "documents" => ThinIcon.Document,
        "assistant" => ThinIcon.Assistant,
        _ => ThinIcon.Help,
    };

    public static void Attach(Grid nav)
    {
        var items = Items(nav);
        // Only home and help are added, and only when no stack with their icon exists, so repeated
        // calls do not duplicate them.
        foreach (var section in BottomNavigationSettings.Defaults.Where(s => !items.ContainsKey(s.Id) && s.Id is "home" or "help"))
            items[section.Id] = AddItem(nav, section);
        Apply(nav);
        // Attach may run again on the same grid (NormalizeNavigation is called per layout pass).
        if (nav.GetValue(AttachedProperty) is true) return;
        nav.SetValue(AttachedProperty, true);
        void Changed() => MainThread.BeginInvokeOnMainThread(() => Apply(nav));
        // Unsubscribing first keeps a single subscription across repeated loads; the reapply picks
        // up changes made while the grid was unloaded.
        nav.Loaded += (_, _) => { BottomNavigationSettings.Changed -= Changed; BottomNavigationSettings.Changed += Changed; Apply(nav); };
        // Unloading drops the subscription, so the static event stops updating this grid.
        nav.Unloaded += (_, _) => BottomNavigationSettings.Changed -= Changed;
        // A grid that is already loaded gets no Loaded event, so it subscribes here.
        if (nav.IsLoaded) BottomNavigationSettings.Changed += Changed;
    }

    private static readonly BindableProperty AttachedProperty =
        BindableProperty.CreateAttached("Attached", typeof(bool), typeof(BottomNavigationLayout), false);

    private static Dictionary<string, VerticalStackLayout> Items(Grid nav)
    {
        var items = new Dictionary<string, VerticalStackLayout>();
        foreach (var stack in nav.Children.OfType<VerticalStackLayout>())
        {
            var icon = stack.Children.OfType<ThinIconView>().FirstOrDefault();
            if (icon is null) continue;
            var section = BottomNavigationSettings.Defaults.FirstOrDefault(s => Icon(s.Id) == icon.Icon);
            // TryAdd keeps the first stack found for each section.
            if (section is not null) items.TryAdd(section.Id, stack);
        }
        return items;
    }

    private static VerticalStackLayout AddItem(Grid nav, NavigationSection section)
    {
        var item = new VerticalStackLayout { Spacing = 2 };
        item.Add(new ThinIconView { Icon = Icon(section.Id), WidthRequest = 20, HeightRequest = 20, HorizontalOptions = LayoutOptions.Center });
        var label = DocumentUi.Text(section.Title, 10);
        label.HorizontalOptions = LayoutOptions.Center;
        item.Add(label);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => (section.Id == "home" ? HomeRequested : HelpRequested)?.Invoke();
        item.GestureRecognizers.Add(tap);
        ClickableHover.SetIsEnabled(item, true);
        // Placed at column 0, row 1 for now; Apply then moves it to its column.
        nav.Add(item, 0, 1);
        return item;
    }

    /// <summary>Visible sections get one star column each, in the saved order; hidden ones collapse.</summary>
    private static void Apply(Grid nav)
    {
        var items = Items(nav);
        // Example: a saved order of mail, home (hidden), calendar and settings gives three
        // columns. Mail goes to 0, calendar to 1 and settings to 2; home stays in column 0 but
        // hidden.
        var visible = BottomNavigationSettings.Load().Where(s => s.Visible && items.ContainsKey(s.Id)).ToList();
        nav.ColumnDefinitions.Clear();
        foreach (var _ in visible) nav.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // When every section is hidden, one column still remains.
        if (nav.ColumnDefinitions.Count == 0) nav.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        foreach (var (id, stack) in items)
        {
            var index = visible.FindIndex(s => s.Id == id);
            stack.IsVisible = index >= 0;
            Grid.SetColumn(stack, Math.Max(0, index));
            Grid.SetRow(stack, 1);
        }
        // Every BoxView child is stretched across all current columns.
        foreach (var line in nav.Children.OfType<BoxView>())
            Grid.SetColumnSpan(line, nav.ColumnDefinitions.Count);
    }
}
