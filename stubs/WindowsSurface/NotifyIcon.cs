// Stands in for the H.NotifyIcon package's tray icon (H.NotifyIcon.Core: TrayIcon, MessageWindow, MouseEvent):
// the package restores here, but its icon is made through USER32 and Shell_NotifyIcon, which Linux lacks.
// Only the members VelriLia calls; the host's `tray` command is the user's click (WindowsSurface.NotificationArea).
namespace H.NotifyIcon.Core
{
    public enum MouseEvent { MouseMove, IconLeftMouseDown, IconLeftMouseUp }

    public sealed class MessageWindow
    {
        public event EventHandler<MouseEventReceivedEventArgs>? MouseEventReceived;

        internal void Raise(MouseEvent mouseEvent) => MouseEventReceived?.Invoke(this, new MouseEventReceivedEventArgs(mouseEvent, default));

        public sealed class MouseEventReceivedEventArgs(MouseEvent mouseEvent, System.Drawing.Point point) : EventArgs
        {
            public MouseEvent MouseEvent { get; } = mouseEvent;
            public System.Drawing.Point Point { get; } = point;
        }
    }

    /// <summary>A notification-area icon: created, it is listed in the notification area until disposed.</summary>
    public class TrayIcon : IDisposable
    {
        public string ToolTip { get; set; } = "";
        public MessageWindow MessageWindow { get; } = new();

        public void Create() { lock (WindowsSurface.NotificationArea.Icons) WindowsSurface.NotificationArea.Icons.Add(this); }

        public void Dispose() { lock (WindowsSurface.NotificationArea.Icons) WindowsSurface.NotificationArea.Icons.Remove(this); }
    }
}

namespace WindowsSurface
{
    /// <summary>The taskbar's notification area: the host clicks the icons the app created there.</summary>
    public static class NotificationArea
    {
        internal static readonly List<H.NotifyIcon.Core.TrayIcon> Icons = [];

        /// <summary>A left click on each created icon (button down, then up); false when there is none.</summary>
        public static bool Click()
        {
            H.NotifyIcon.Core.TrayIcon[] icons;
            lock (Icons) icons = [.. Icons];
            foreach (var icon in icons)
            {
                icon.MessageWindow.Raise(H.NotifyIcon.Core.MouseEvent.IconLeftMouseDown);
                icon.MessageWindow.Raise(H.NotifyIcon.Core.MouseEvent.IconLeftMouseUp);
            }
            return icons.Length > 0;
        }
    }
}
