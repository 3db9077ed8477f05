// Stands in for what the WinUI platform does with MAUI's element tree: realizes the item templates of
// collection views, ends requested scrolls, raises Loaded/Unloaded as elements enter and leave the shown tree, and finds
// what a user points at (by x:Name or visible text) for the host's commands.
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace VelriLia.WindowsHost;

public sealed class UiTree(Func<Window?> window)
{
    private const int MaximumItems = 300;
    private static readonly MethodInfo SendLoaded = typeof(VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)!;
    private static readonly MethodInfo SendUnloaded = typeof(VisualElement).GetMethod("SendUnloaded", BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes)!;
    private static readonly FieldInfo ScopeNames = typeof(NameScope).GetField("_names", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly ConditionalWeakTable<ItemsView, List<(object? Item, View View)>> _realized = new();
    private HashSet<VisualElement> _loaded = new(ReferenceEqualityComparer.Instance);
    private Page? _top;

    /// <summary>The pages on screen, bottom first: the window's page chain, then each modal's.</summary>
    public IEnumerable<Page> ShownRoots()
    {
        if (window()?.Page is not { } main) yield break;
        yield return main;
        foreach (var modal in main.Navigation.ModalStack) yield return modal;
    }

    /// <summary>The page the user sees and acts on: the top modal, or the window's current page.</summary>
    public Page? Top => ShownRoots().LastOrDefault() is { } root ? Current(root) : null;

    private static Page Current(Page page) => page switch
    {
        NavigationPage { CurrentPage: { } current } => Current(current),
        FlyoutPage { Detail: { } detail } => Current(detail),
        _ => page,
    };

    /// <summary>The platform's pass after work: item templates realized, Loaded/Unloaded raised.</summary>
    public void Sync()
    {
        // The window's pages fill the size the app gives its window (Window.Width), as the platform lays them out.
        if (window() is { Width: > 0 } sized)
            foreach (IView root in ShownRoots().SelectMany(p => new[] { p, Current(p), (p as Shell)?.CurrentPage ?? p }).Distinct())
            {
                root.Measure(sized.Width, sized.Height > 0 ? sized.Height : 800);
                root.Arrange(new Rect(0, 0, sized.Width, sized.Height > 0 ? sized.Height : 800));
            }
        // A page leaving the top disappears and the one under it appears again, as the platform's navigation tells them.
        if ((Top is Shell { CurrentPage: { } shown } ? shown : Top) is var top && top != _top) { _top?.SendDisappearing(); (_top = top)?.SendAppearing(); }
        var now = new List<VisualElement>();
        foreach (var root in ShownRoots()) Collect(root, now, false);
        var next = new HashSet<VisualElement>(now, ReferenceEqualityComparer.Instance);
        var old = _loaded;
        _loaded = next;
        foreach (var element in old.Where(e => !next.Contains(e)).Reverse()) SendUnloaded.Invoke(element, null);
        foreach (var element in now.Where(e => !old.Contains(e)))
        {
            if (element is ScrollView scroll) { scroll.ScrollToRequested -= Scrolled; scroll.ScrollToRequested += Scrolled; }
            if (element is WebView { Handler: null } web) web.Handler = new PageView();
            if (element is ContentPage { Handler: null } page && window()?.Handler?.MauiContext is { } context)
            {
                var handler = new SurfacePageHandler();
                handler.SetMauiContext(context);
                page.Handler = handler;
            }
            else if (element is Layout or Border or ContentView or ScrollView && element.Handler is null && window()?.Handler?.MauiContext is { } layoutContext)
            {
                var handler = new SurfaceLayoutHandler();
                handler.SetMauiContext(layoutContext);
                element.Handler = handler;
            }
            SendLoaded.Invoke(element, null);
        }
    }

    /// <summary>A requested scroll lands at once and reports its end, as the platform's scroll viewer does.</summary>
    private static void Scrolled(object? sender, ScrollToRequestedEventArgs e)
    {
        var scroll = (ScrollView)sender!;
        if (e.Mode == ScrollToMode.Position) scroll.SetScrolledPosition(e.ScrollX, e.ScrollY);
        ((IScrollView)scroll).ScrollFinished();
    }

    /// <summary>Children as the platform shows them: a navigation page shows its current page only.</summary>
    public IEnumerable<Element> Children(Element element) => element switch
    {
        NavigationPage navigation => navigation.CurrentPage is { } page ? [page] : [],
        FlyoutPage flyout => new Element?[] { flyout.Flyout, flyout.Detail }.OfType<Element>(),
        ItemsView items => Realize(items),
        IVisualTreeElement tree => tree.GetVisualChildren().OfType<Element>(),
        _ => [],
    };

    private void Collect(Element element, List<VisualElement> into, bool onlyVisible)
    {
        if (element is VisualElement visual)
        {
            if (onlyVisible && !visual.IsVisible) return;
            into.Add(visual);
        }
        foreach (var child in Children(element)) Collect(child, into, onlyVisible);
    }

    private IEnumerable<Element> Realize(ItemsView view)
    {
        var entries = new List<(object? Item, DataTemplate? Template)>();
        var header = view is StructuredItemsView s ? (s.Header as View, s.Footer as View) : (null, null);
        if (view.ItemsSource is IEnumerable source)
        {
            if (view is GroupableItemsView { IsGrouped: true } grouped)
                foreach (var group in source)
                {
                    entries.Add((group, grouped.GroupHeaderTemplate));
                    if (group is IEnumerable members) foreach (var item in members) entries.Add((item, view.ItemTemplate));
                    if (entries.Count >= MaximumItems) break;
                }
            else
                foreach (var item in source) { entries.Add((item, view.ItemTemplate)); if (entries.Count >= MaximumItems) break; }
        }
        var old = _realized.GetOrCreateValue(view);
        var views = new List<(object? Item, View View)>();
        foreach (var (item, template) in entries)
        {
            var index = old.FindIndex(o => Equals(o.Item, item));
            if (index >= 0) { views.Add(old[index]); old.RemoveAt(index); continue; }
            var chosen = template is DataTemplateSelector selector ? selector.SelectTemplate(item, view) : template;
            // Without a template the platform shows the item itself, or its text.
            var content = chosen?.CreateContent() as View ?? item as View ?? new Label { Text = item?.ToString() };
            view.AddLogicalChild(content);
            content.BindingContext = item;
            views.Add((item, content));
        }
        foreach (var (_, gone) in old) if (gone.Parent == view) view.RemoveLogicalChild(gone);
        old.Clear();
        old.AddRange(views);
        var shown = views.Select(v => (Element)v.View).ToList();
        if (shown.Count == 0 && view.EmptyView is { } empty)
            shown.Add(empty as View ?? (view.EmptyViewTemplate?.CreateContent() as View) ?? new Label { Text = empty.ToString() });
        if (header.Item1 is { } top) shown.Insert(0, top);
        if (header.Item2 is { } bottom) shown.Add(bottom);
        return shown;
    }

    /// <summary>The data item a realized item view stands for, and its collection view.</summary>
    public (ItemsView View, object? Item)? ItemOf(Element element)
    {
        for (var e = element; e?.Parent is { } parent; e = parent)
            if (parent is ItemsView items && _realized.TryGetValue(items, out var list) && list.FirstOrDefault(v => v.View == e) is { View: not null } found)
                return (items, found.Item);
        return null;
    }

    /// <summary>x:Names of the shown tree, and the fields the code keeps its views in.</summary>
    private Dictionary<Element, string> Names(Page page)
    {
        var names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
        var all = new List<VisualElement>();
        Collect(page, all, false);
        foreach (var owner in all)
        {
            if (NameScope.GetNameScope(owner) is NameScope scope && ScopeNames.GetValue(scope) is Dictionary<string, object> scoped)
                foreach (var (name, value) in scoped) if (value is Element named) names.TryAdd(named, name);
            if (owner is not (Page or ContentView or TemplatedView)) continue;
            for (var type = owner.GetType(); type is not null && type.Assembly != typeof(Element).Assembly; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Element).IsAssignableFrom(field.FieldType) && field.GetValue(owner) is Element value)
                        names.TryAdd(value, field.Name);
        }
        return names;
    }

    public static string TextOf(Element element) => element switch
    {
        Label label => label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text ?? "",
        Button { Text.Length: > 0 } button => button.Text,
        InputView input => input.Text ?? "",
        Picker picker => picker.SelectedItem is { } selected ? picker.ItemDisplayBinding is null ? selected.ToString() ?? "" : picker.Items.ElementAtOrDefault(picker.SelectedIndex) ?? "" : "",
        DatePicker date => date.Date?.ToString(date.Format) ?? "",
        TimePicker time => time.Time?.ToString() ?? "",
        RadioButton radio => radio.Content?.ToString() ?? "",
        Page page => page.Title ?? "",
        WebView { Source: HtmlWebViewSource html } => html.Html ?? "",
        // What a screen reader or a tooltip tells of an element that shows no text of its own.
        _ => SemanticProperties.GetDescription(element) ?? ToolTipProperties.GetText(element) as string ?? "",
    };

    private static string State(Element element)
    {
        var state = new List<string>();
        if (element is VisualElement { IsEnabled: false }) state.Add("disabled");
        if (element is Page { Handler.PlatformView: Microsoft.UI.Xaml.Controls.Panel { Background: Microsoft.UI.Xaml.Media.ImageBrush } }) state.Add("texture");
        switch (element)
        {
            case Switch s: state.Add(s.IsToggled ? "on" : "off"); break;
            case CheckBox c: state.Add(c.IsChecked ? "checked" : "unchecked"); break;
            case RadioButton r: state.Add(r.IsChecked ? "checked" : "unchecked"); break;
            case InputView { Text: null or "", Placeholder: { Length: > 0 } placeholder }:
                state.Add("placeholder " + Quote(placeholder)); break;
            case Picker p: state.Add($"{p.Items.Count} items"); break;
            case ProgressBar b: state.Add($"progress {b.Progress:0.##}"); break;
            case ActivityIndicator { IsRunning: true }: state.Add("running"); break;
            case Image { Source: FileImageSource file }: state.Add("image " + file.File); break;
            case SelectableItemsView v when v.SelectionMode != SelectionMode.None: state.Add("selectable"); break;
            case VelriLia.Views.ThinIconView icon: state.Add("icon " + icon.Icon + (icon.HasPlate ? " plate" : "")); break;
            case VelriLia.Views.CalendarDateFillView fill:
                if (fill.IsSelected) state.Add("selected");
                if (fill.Colors is { Count: > 0 } colors) state.Add("colors " + string.Join(" ", colors));
                break;
        }
        if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any()) state.Add("tap");
        if (element is Label { FormattedText: { } text } && text.Spans.Any(s => s.GestureRecognizers.Count > 0)) state.Add("links");
        return state.Count == 0 ? "" : " [" + string.Join(", ", state) + "]";
    }

    private static string Quote(string text) => "\"" + text.Replace("\n", "\\n") + "\"";

    private static bool Interactive(Element element) => element is Button or ImageButton or InputView or Switch or CheckBox or RadioButton
        or Picker or DatePicker or TimePicker or ItemsView or Page or Image
        || element is View view && view.GestureRecognizers.Count > 0;

    /// <summary>The visible tree of the top page: type, x:Name, text and state, one element a line.</summary>
    public string Show()
    {
        if (Top is not { } page) return "(no page)";
        var names = Names(page);
        var output = new StringBuilder();
        var stack = ShownRoots().Select(r => r.GetType().Name + (r is NavigationPage n ? $" ({n.Navigation.NavigationStack.Count} pages)" : ""));
        var background = page.BackgroundColor ?? (page.Background as SolidColorBrush)?.Color;
        output.AppendLine("window: " + string.Join(" > ", stack) + $" [theme {Application.Current?.RequestedTheme}" + (background is null ? "]" : $", background {background.ToArgbHex()}]"));
        void Write(Element element, int depth)
        {
            if (element is VisualElement { IsVisible: false }) return;
            var text = TextOf(element);
            var named = names.TryGetValue(element, out var name);
            if (named || text.Length > 0 || Interactive(element) || element is VelriLia.Views.CalendarDateFillView { IsSelected: true } or VelriLia.Views.CalendarDateFillView { Colors.Count: > 0 })
            {
                output.Append(' ', depth * 2).Append(element.GetType().Name);
                if (named) output.Append(" #").Append(name);
                if (text.Length > 0) output.Append(' ').Append(Quote(text));
                output.AppendLine(State(element));
                depth++;
            }
            foreach (var child in Children(element)) Write(child, depth);
        }
        Write(page, 0);
        return output.ToString().TrimEnd();
    }

    /// <summary>What a click at the middle of the element reaches: the topmost laid-out visible element there that takes input.</summary>
    public VisualElement? Under(VisualElement element)
    {
        if (Top is not { } page || Bounds(element)?.Center is not { } middle) return null;
        var visible = new List<VisualElement>();
        Collect(page, visible, true);
        return visible.LastOrDefault(e => !e.InputTransparent && Bounds(e) is { } b
            && b.Left <= middle.X && middle.X <= b.Right && b.Top <= middle.Y && middle.Y <= b.Bottom);
    }

    /// <summary>The element's bounds on the page, or null when it or a container around it was not laid out.</summary>
    private static Rect? Bounds(VisualElement element)
    {
        var bounds = element.Frame;
        for (Element? e = element; e is VisualElement visual; e = e.Parent)
        {
            if (visual.Width < 0) return null;
            if (visual != element) bounds = bounds.Offset(visual.X, visual.Y);
        }
        return bounds;
    }

    /// <summary>The visible element a TARGET names: x:Name first, then exact text, then text ignoring case, then part of a text,
    /// then the last of that type ("Switch:9" the ninth). TEXT#N names the N-th element whose text is exactly TEXT.
    /// SCOPE/TARGET looks inside what SCOPE names (the whole row when it is in a list).</summary>
    public (Element Element, Span? Span)? Find(string target)
    {
        if (Top is not { } page) return null;
        var slash = target.IndexOf('/');
        if (slash > 0 && Find(target[..slash]) is { Element: var at })
        {
            var row = at;
            while (row.Parent is { } parent and not ItemsView and not Page) row = parent;
            if (FindIn(page, row.Parent is ItemsView ? row : at, target[(slash + 1)..]) is { } inner) return inner;
        }
        return FindIn(page, page, target);
    }

    private (Element Element, Span? Span)? FindIn(Page page, Element scope, string target)
    {
        var visible = new List<VisualElement>();
        Collect(scope, visible, true);
        if (System.Text.RegularExpressions.Regex.Match(target, @"^(.+)#(\d+)$") is { Success: true } numbered)
            return visible.Where(e => TextOf(e) == numbered.Groups[1].Value).ElementAtOrDefault(int.Parse(numbered.Groups[2].Value) - 1) is { } hit ? (hit, null) : null;
        var names = Names(page);
        if (visible.FirstOrDefault(e => names.TryGetValue(e, out var n) && n == target) is { } byName) return (byName, null);
        foreach (var comparison in new Func<string, bool>[] { t => t == target, t => string.Equals(t, target, StringComparison.OrdinalIgnoreCase), t => t.Contains(target, StringComparison.OrdinalIgnoreCase) })
        {
            Element? plain = null;
            // What a user can act on first: a dialog's button before a disabled one of the same text beneath it,
            // and before a plain text of the same words.
            foreach (var element in visible.Where(e => e.IsEnabled).Concat(visible.Where(e => !e.IsEnabled)))
            {
                if (element is Label { FormattedText: { } text } label && text.Spans.FirstOrDefault(s => s.GestureRecognizers.Count > 0 && comparison(s.Text ?? "")) is { } span)
                    return (label, span);
                if (comparison(TextOf(element)) && TextOf(element).Length > 0)
                    if (Interactive(element)) return (element, null); else plain ??= element;
            }
            if (plain is not null) return (plain, null);
        }
        // An empty field is named by its placeholder, as a screen reader names it, any field by its screen-reader name,
        // an icon without text as show prints it ("icon Download").
        if (visible.FirstOrDefault(e => e is InputView { Text: null or "" } input && input.Placeholder == target) is { } field) return (field, null);
        if (visible.FirstOrDefault(e => e is InputView && SemanticProperties.GetDescription(e) == target) is { } described) return (described, null);
        if (visible.FirstOrDefault(e => e.IsEnabled && e is VelriLia.Views.ThinIconView icon && "icon " + icon.Icon == target) is { } byIcon) return (byIcon, null);
        // Last, an element that shows nothing to name it by (an empty entry, a check box) by its type.
        var (type, nth) = target.LastIndexOf(':') is var colon and > 0 && int.TryParse(target[(colon + 1)..], out var index) ? (target[..colon], index) : (target, 0);
        var typed = visible.Where(e => e.GetType().Name == type).ToList();
        return (nth > 0 ? typed.ElementAtOrDefault(nth - 1) : typed.LastOrDefault()) is { } found ? (found, null) : null;
    }
}
