// Stands in for the Windows app host: starts VelriLia as the Windows platform does (dispatcher,
// Essentials, MauiProgram.CreateMauiApp(), the app's window and its lifecycle) and delivers a user's
// input as typed commands acting on the live element tree. Tests drive the app through this class.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace VelriLia.WindowsHost;

public sealed class Host : IDisposable
{
    private static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly UiLoop _loop = new();
    private readonly StringBuilder _printed = new();
    private readonly List<string> _errors = new();
    private readonly UiTree _tree;
    private VisualElement? _focused;

    public Host() => _tree = new UiTree(() => Window);

    public Window? Window { get; private set; }
    public UiTree Tree => _tree;
    public bool Quit { get; private set; }
    /// <summary>Exceptions that reached the UI thread's top, as the platform would report them.</summary>
    public IReadOnlyList<string> Errors { get { lock (_errors) return _errors.ToArray(); } }
    /// <summary>Echoes what the host prints (launcher, browser, share, errors) as it happens.</summary>
    public Action<string>? Echo { get; set; }

    public void Start(string dataFolder)
    {
        var folders = new HostFolders(dataFolder);
        folders.Apply();
        WindowsSurface.RegistryStore.DataFolder = folders.Registry;
        Essentials.Install(_loop, folders, Print, WindowsSurface.PickerAnswers.Take);
        _loop.Unhandled += Unhandled;
        // Velopack finds the app installed as a Windows install would lay it out, under the data folder.
        Velopack.VelopackApp.Build().SetLocator(new VelopackInstall(Path.Combine(folders.Data, "Install", "VelriLia"),
            typeof(MauiProgram).Assembly.GetName().Version!.ToString(3))).Run();
        _loop.Idle += _tree.Sync;
        _loop.Invoke(() =>
        {
            DispatcherProvider.SetCurrent(new UiDispatcherProvider(_loop));
            var app = MauiProgram.CreateMauiApp();
            var context = new MauiContext(app.Services);
            var application = app.Services.GetRequiredService<IApplication>();
            var window = (Window)application.CreateWindow(new ActivationState(context));
            var handler = new SurfaceWindowHandler();
            handler.SetMauiContext(context);
            window.Handler = handler;
            Window = window;
            // The native window opens at a desktop size; the app may resize it later (Window.Width).
            if (window.Width <= 0) (window.Width, window.Height) = (1280, 800);
            IWindow platform = window;
            platform.Created();
            platform.Activated();
            return 0;
        });
        Settle();
    }

    /// <summary>Runs one command line and returns what it printed.</summary>
    public string Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return "";
        var space = line.IndexOf(' ');
        var verb = space < 0 ? line : line[..space];
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        string result;
        // As a user, a command waits a while for its target to appear (a dialog or a page still opening),
        // and typing waits for a field that work still running has disabled.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(250))
        {
            result = Act(verb, rest);
            if (verb is "show" or "wait" or "file" || !(result.StartsWith("not found: ", StringComparison.Ordinal) || verb == "type" && result == "disabled")
                || DateTime.UtcNow > deadline) break;
        }
        if (verb is not ("show" or "quit")) Settle();
        lock (_printed)
        {
            var printed = _printed.ToString();
            _printed.Clear();
            return string.Join('\n', new[] { printed.TrimEnd(), result }.Where(t => t.Length > 0));
        }
    }

    private string Act(string verb, string rest)
    {
        string result;
        try
        {
            result = verb switch
            {
                "show" => _loop.Invoke(_tree.Show),
                "click" => _loop.Invoke(() => Click(rest)),
                "type" => _loop.Invoke(() => Type(rest)),
                "toggle" => _loop.Invoke(() => Toggle(rest)),
                "pick" => _loop.Invoke(() => Pick(rest)),
                "wait" => Wait(rest),
                "back" => _loop.Invoke(Back),
                "drag" => _loop.Invoke(() => Drag(rest)),
                "scroll" => _loop.Invoke(() => Scroll(rest)),
                "pull" => _loop.Invoke(() => Pull(rest)),
                "file" => File(rest),
                "quit" => _loop.Invoke(Close),
                "close" => _loop.Invoke(CloseButton),
                "tray" => _loop.Invoke(Tray),
                _ => "unknown command: " + verb,
            };
        }
        catch (CommandException ex) { result = ex.Message; }
        catch (Exception ex)
        {
            // An input handler's exception reaches the platform's top, as on Windows.
            Unhandled(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex);
            result = "";
        }
        return result;
    }

    public void Settle() => _loop.Settle(TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5));

    private void Unhandled(Exception exception)
    {
        lock (_errors) _errors.Add(exception.ToString());
        Print("unhandled: " + exception);
    }

    private void Print(string text)
    {
        lock (_printed) _printed.AppendLine(text);
        Echo?.Invoke(text);
    }

    private (Element Element, Span? Span) Target(string target) =>
        _tree.Find(target) ?? throw new CommandException("not found: " + target);

    /// <summary>Splits "TARGET TEXT"; a TARGET with spaces is written in double quotes.</summary>
    private static (string Target, string Text) Split(string rest)
    {
        if (rest.StartsWith('"') && rest.IndexOf('"', 1) is var end and > 0)
            return (rest[1..end], rest[(end + 1)..].TrimStart());
        var space = rest.IndexOf(' ');
        return space < 0 ? (rest, "") : (rest[..space], rest[(space + 1)..]);
    }

    private static string Unquote(string text) => text.Length > 1 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;

    private string Click(string rest)
    {
        var (element, span) = Target(Unquote(rest));
        if (span is not null) return Tap(span.GestureRecognizers, (View)element) ? "clicked " + span.Text : "nothing to click";
        // An input-transparent element (a row's switch) lets the click through to what lies under it;
        // one with gesture recognizers of its own (the app's tappable icons) still takes it here.
        if (element is VisualElement { InputTransparent: true } clear and not View { GestureRecognizers.Count: > 0 } && _tree.Under(clear) is { } under) element = under;
        // A link in a web view: the platform asks the view before it navigates.
        if (element is WebView web && Regex.Match(UiTree.TextOf(web), "href=\"([^\"]*" + Regex.Escape(Unquote(rest)) + "[^\"]*)\"") is { Success: true } link)
            return ((IWebView)web).Navigating(WebNavigationEvent.NewPage, link.Groups[1].Value) ? "navigation cancelled " + link.Groups[1].Value : "navigated " + link.Groups[1].Value;
        for (Element? e = element; e is not null and not Page; e = e.Parent)
        {
            if (e is VisualElement { IsEnabled: false }) return "disabled";
            var done = e switch
            {
                IButton button => Press(button),
                CheckBox box => Set(() => box.IsChecked = !box.IsChecked),
                Switch toggle => Set(() => toggle.IsToggled = !toggle.IsToggled),
                RadioButton radio => Set(() => radio.IsChecked = true),
                InputView or Picker or DatePicker => Focus((VisualElement)e),
                View view => Tap(view.GestureRecognizers, view),
                _ => false,
            };
            var item = _tree.ItemOf(e);
            if (item is { View: SelectableItemsView selectable } && ReferenceEquals(e.Parent, selectable)) done |= Select(selectable, item.Value.Item);
            if (done) return "clicked " + Describe(e);
        }
        return "nothing to click: " + Describe(element);
    }

    private static bool Press(IButton button)
    {
        button.Pressed();
        button.Released();
        button.Clicked();
        return true;
    }

    /// <summary>A mouse drag from one element onto another: the drag and drop recognizers' events, as the platform raises them.</summary>
    private string Drag(string rest)
    {
        var (from, to) = Split(rest);
        View? Owner<T>(Element e) where T : IGestureRecognizer
        {
            for (Element? x = e; x is not null and not Page; x = x.Parent)
                if (x is View view && view.GestureRecognizers.OfType<T>().Any()) return view;
            return null;
        }
        var source = Owner<DragGestureRecognizer>(Target(Unquote(from)).Element) ?? throw new CommandException("nothing to drag: " + from);
        var target = Owner<DropGestureRecognizer>(Target(Unquote(to)).Element) ?? throw new CommandException("nowhere to drop: " + to);
        var drag = source.GestureRecognizers.OfType<DragGestureRecognizer>().First();
        var starting = (DragStartingEventArgs)Invoke(drag, "SendDragStarting", source, null, null)!;
        if (starting.Cancel) return "drag cancelled";
        foreach (var drop in target.GestureRecognizers.OfType<DropGestureRecognizer>())
        {
            Invoke(drop, "SendDragOver", new DragEventArgs(starting.Data));
            ((Task)Invoke(drop, "SendDrop", new DropEventArgs(starting.Data.View))!).GetAwaiter().GetResult();
        }
        Invoke(drag, "SendDropCompleted", new DropCompletedEventArgs());
        return "dragged " + Describe(source) + " onto " + Describe(target);
    }

    /// <summary>The user scrolls a list down to its end: the list's scroll and remaining-items events, as the platform raises them.</summary>
    private string Scroll(string rest)
    {
        if (Target(Unquote(rest)).Element is not ItemsView list) return "cannot scroll " + rest;
        var last = (list.ItemsSource?.Cast<object>().Count() ?? 0) - 1;
        list.SendScrolled(new ItemsViewScrolledEventArgs { VerticalDelta = 600, VerticalOffset = 600, LastVisibleItemIndex = last, CenterItemIndex = last });
        if (list.RemainingItemsThreshold >= 0) list.SendRemainingItemsThresholdReached();
        return "scrolled " + Describe(list) + " to item " + last;
    }

    /// <summary>The user pulls a list down to refresh it: the refresh view around it starts refreshing, as the platform's does.</summary>
    private string Pull(string rest)
    {
        var (element, _) = Target(Unquote(rest));
        for (Element? e = element; e is not null and not Page; e = e.Parent)
            if (e is RefreshView refresh)
            {
                if (!refresh.IsEnabled || !refresh.IsRefreshEnabled) return "disabled";
                ((IRefreshView)refresh).IsRefreshing = true;
                return "pulled " + Describe(element);
            }
        return "nothing to pull: " + Describe(element);
    }

    private static object? Invoke(object on, string name, params object?[] args) =>
        on.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(on, args);

    private static bool Set(Action change) { change(); return true; }

    /// <summary>Fires the single-tap recognizers of the element (double taps when it has only those).</summary>
    private static bool Tap(IList<IGestureRecognizer> taps, View sender)
    {
        var recognizers = taps.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1).ToList();
        if (recognizers.Count == 0) recognizers = taps.OfType<TapGestureRecognizer>().ToList();
        foreach (var tap in recognizers) SendTapped.Invoke(tap, [sender, null]);
        return recognizers.Count > 0;
    }

    private static bool Select(SelectableItemsView view, object? item)
    {
        if (view.SelectionMode == SelectionMode.Single) view.SelectedItem = item;
        else if (view.SelectionMode == SelectionMode.Multiple && !view.SelectedItems.Remove(item!)) view.SelectedItems.Add(item!);
        return view.SelectionMode != SelectionMode.None;
    }

    private bool Focus(VisualElement element)
    {
        if (ReferenceEquals(_focused, element)) return true;
        if (_focused is IView old) old.IsFocused = false;
        _focused = element;
        ((IView)element).IsFocused = true;
        return true;
    }

    private string Type(string rest)
    {
        var (target, text) = Split(rest);
        var (element, _) = Target(target);
        element = Nearest(element, x => x is InputView or DatePicker or TimePicker) ?? element;
        var complete = text.EndsWith("\\n", StringComparison.Ordinal);
        if (complete) text = text[..^2];
        text = Unquote(text);
        if (element is VisualElement { IsEnabled: false }) return "disabled";
        switch (element)
        {
            case InputView input when !input.IsReadOnly:
                Focus(input);
                input.Text = text;
                if (complete && input is Entry entry) ((IEntry)entry).Completed();
                if (complete && input is SearchBar search) ((ISearchBar)search).SearchButtonPressed();
                return "typed into " + Describe(input);
            case DatePicker date when DateTime.TryParse(text, CultureInfo.InvariantCulture, out var day):
                date.Date = day;
                return "set " + Describe(date);
            case TimePicker time when TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var clock):
                time.Time = clock;
                return "set " + Describe(time);
            case WebView { Handler: PageView browser } web:
                browser.Typed = System.Net.WebUtility.HtmlEncode(text);
                return "typed into " + Describe(web);
            default:
                return "cannot type into " + Describe(element);
        }
    }

    private string Toggle(string rest)
    {
        var (element, _) = Target(Unquote(rest));
        element = Nearest(element, x => x is Switch or CheckBox or RadioButton) ?? element;
        if (element is VisualElement { IsEnabled: false }) return "disabled";
        switch (element)
        {
            case Switch toggle: toggle.IsToggled = !toggle.IsToggled; return $"{Describe(toggle)} {(toggle.IsToggled ? "on" : "off")}";
            case CheckBox box: box.IsChecked = !box.IsChecked; return $"{Describe(box)} {(box.IsChecked ? "checked" : "unchecked")}";
            case RadioButton radio: radio.IsChecked = true; return Describe(radio) + " checked";
            default: return "cannot toggle " + Describe(element);
        }
    }

    /// <summary>A label stands for its control: the one matching control in the nearest container around the label.</summary>
    private Element? Nearest(Element element, Func<Element, bool> match)
    {
        for (var e = element; e is not null and not Page; e = e.Parent)
        {
            var found = Descendants(e, match).Take(2).ToList();
            if (found.Count > 0) return found.Count == 1 ? found[0] : null;
        }
        return null;
    }

    private IEnumerable<Element> Descendants(Element element, Func<Element, bool> match) =>
        (match(element) ? [element] : Enumerable.Empty<Element>()).Concat(_tree.Children(element).Where(c => c is not VisualElement { IsVisible: false }).SelectMany(c => Descendants(c, match)));

    private string Pick(string rest)
    {
        var (target, item) = Split(rest);
        item = Unquote(item);
        var (element, _) = Target(target);
        if (element is VisualElement { IsEnabled: false }) return "disabled";
        switch (element)
        {
            case Picker picker:
                var index = picker.Items.IndexOf(item);
                if (index < 0) return $"no item {item} in {Describe(picker)}";
                picker.SelectedIndex = index;
                return $"picked {item}";
            case SelectableItemsView view:
                var realized = _tree.Children(view).FirstOrDefault(c => _tree.ItemOf(c) is { } found && (found.Item?.ToString() == item || Texts(c).Contains(item)));
                if (realized is null) return $"no item {item} in {Describe(view)}";
                Select(view, _tree.ItemOf(realized)!.Value.Item);
                return $"picked {item}";
            default:
                return "cannot pick in " + Describe(element);
        }
    }

    private IEnumerable<string> Texts(Element element) =>
        new[] { UiTree.TextOf(element) }.Concat(_tree.Children(element).SelectMany(Texts));

    /// <summary>Waits the seconds, or with a text at most that long until the page shows it.</summary>
    private string Wait(string rest)
    {
        var (time, text) = Split(rest);
        text = Unquote(text);
        if (!double.TryParse(time, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0) return "wait SECONDS [TEXT]";
        if (text.Length == 0) Thread.Sleep(TimeSpan.FromSeconds(seconds));
        for (var end = DateTime.UtcNow.AddSeconds(seconds); text.Length > 0 && !_loop.Invoke(_tree.Show).Contains(text, StringComparison.Ordinal); Thread.Sleep(250))
            if (DateTime.UtcNow > end) return "not shown: " + text;
        return "";
    }

    /// <summary>The window's back: the top modal or navigation page goes back unless it handles the press.</summary>
    private string Back()
    {
        if (Window?.Page is not { } main) return "no page";
        if (main.Navigation.ModalStack.LastOrDefault() is { } modal)
        {
            if (!modal.SendBackButtonPressed()) _ = main.Navigation.PopModalAsync();
            return "back";
        }
        return ((IWindow)Window).BackButtonClicked() ? "back" : "nothing to go back to";
    }

    private string File(string rest)
    {
        var path = Path.GetFullPath(Unquote(rest));
        WindowsSurface.PickerAnswers.Add(path);
        return "next picker answers " + path;
    }

    /// <summary>Closes the window as the platform does: deactivated, stopped, destroyed.</summary>
    private string Close()
    {
        if (Window is IWindow window && !Quit)
        {
            window.Deactivated();
            window.Stopped();
            window.Destroying();
            Quit = true;
        }
        return "closed";
    }

    /// <summary>The title bar's close button: the frame asks the app first and closes only if it may.</summary>
    private string CloseButton() =>
        Window?.Handler?.PlatformView is Microsoft.UI.Xaml.Window native && !native.AppWindow.CloseRequested()
            ? "window hidden, the app keeps running" : Close();

    /// <summary>The user's click on the app's icon in the notification area.</summary>
    private string Tray() =>
        !WindowsSurface.NotificationArea.Click() ? "no notification-area icon"
        : Window?.Handler?.PlatformView is Microsoft.UI.Xaml.Window { AppWindow.IsVisible: true } ? "window shown" : "clicked the notification-area icon";

    private string Describe(Element element)
    {
        var text = UiTree.TextOf(element);
        return element.GetType().Name + (text.Length > 0 ? " \"" + text + "\"" : "");
    }

    public void Dispose()
    {
        if (!Quit) _loop.Invoke(Close);
        _loop.Settle(TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5));
        _loop.Stop();
        Programs.Stop();
    }

    private sealed class CommandException(string message) : Exception(message);

    /// <summary>The window's handler, whose PlatformView is the native window the code parents its pickers to.
    /// Hiding and showing its frame stop and resume the window, as the platform's visibility change does.</summary>
    private sealed class SurfaceWindowHandler() : ElementHandler<IWindow, Microsoft.UI.Xaml.Window>(ElementMapper)
    {
        protected override Microsoft.UI.Xaml.Window CreatePlatformElement() => new();

        protected override void ConnectHandler(Microsoft.UI.Xaml.Window platformView) => platformView.AppWindow.Changed += (frame, e) =>
        {
            if (e.DidVisibilityChange && frame.IsVisible) VirtualView.Resumed();
            else if (e.DidVisibilityChange) VirtualView.Stopped();
        };
    }
}
