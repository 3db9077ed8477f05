/*
 * Keeps a stack of CalendarConnectionPage panes and shows only the top one as Content. An active
 * flag gates Push and Back; it is set when the host loads while visible with a loaded owner, and
 * cleared when the owner disappears. Back on the last page resets the stack and raises
 * ExitRequested.
 */
using Microsoft.Maui.Controls;

namespace VelriLia.Views;

public sealed class CalendarConnectionHost : ContentView
{
    readonly List<CalendarConnectionPage> _stack = [];
    bool _active;
    public Page Owner { get; }
    public Action? ExitRequested { get; set; }
    public CalendarConnectionHost(Page owner) { Owner = owner; Loaded += (_, _) => { if (IsVisible && owner.IsLoaded) SetActive(true); }; owner.Disappearing += (_, _) => SetActive(false); }
    public void Open(bool settings) => Open(new ConnectedCalendarsPage(settings));
    /// <summary>
    /// Reset clears _active, so it has to be set again before Push, or Push would return without
    /// adding the page.
    /// </summary>
    public void Open(CalendarConnectionPage page) { Reset(); _active = true; Push(page); }
    public void Push(CalendarConnectionPage page)
    {
        if (!_active) return;
        _stack.LastOrDefault()?.Deactivate(); page.PaneHost = this; _stack.Add(page); Content = page; page.Activate();
    }
    public void Back()
    {
        if (!_active) return;
        if (_stack.Count <= 1) { Reset(); ExitRequested?.Invoke(); return; }
        // The popped page is deactivated and detached from this host before the page below it is
        // shown and activated again.
        var page = _stack[^1]; page.Deactivate(); page.PaneHost = null;
        _stack.RemoveAt(_stack.Count - 1);
        Content = _stack[^1];
        _stack[^1].Activate();
    }
    public void SetActive(bool active)
    {
        _active = active;
        if (active) _stack.LastOrDefault()?.Activate();
        else _stack.LastOrDefault()?.Deactivate();
    }
    public void Reset()
    {
        foreach (var page in _stack) { page.Deactivate(); page.PaneHost = null; }
        _stack.Clear(); Content = null; _active = false;
    }
}
