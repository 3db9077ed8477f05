namespace VelriLia.Services;

/// <summary>Sizes the app window to the panes it shows: the main width plus an auxiliary pane.</summary>
public static class WindowsWindowState
{
    static double _width, _auxiliary;

    public static void ResizeAutomatically(double width) { _width = width; Apply(); }

    public static void SetAuxiliaryPaneWidth(double width) { _auxiliary = Math.Max(0, width); Apply(); }

    static void Apply()
    {
        if (_width <= 0 || Application.Current?.Windows.FirstOrDefault() is not { } window) return;
        window.Width = Math.Max(360, _width + _auxiliary);
    }
}
