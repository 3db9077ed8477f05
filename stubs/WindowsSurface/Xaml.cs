// Stands in for the WinUI element types (Microsoft.UI.Xaml and its Controls, Input, Media and
// Media.Imaging namespaces) that VelriLia reaches through a handler's PlatformView.
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Microsoft.UI.Xaml
{
    /// <summary>A native top-level window; the host sets one as the MAUI window's PlatformView.</summary>
    public class Window
    {
        private static long _lastHandle;
        internal nint Handle { get; } = (nint)Interlocked.Increment(ref _lastHandle);
        public Microsoft.UI.Windowing.AppWindow AppWindow { get; } = new();
    }

    public class UIElement
    {
        public event PointerEventHandler? PointerEntered;
        protected void OnPointerEntered(PointerRoutedEventArgs e) => PointerEntered?.Invoke(this, e);
        protected InputCursor? ProtectedCursor { get; set; }
    }

    public class FrameworkElement : UIElement;
}

namespace Microsoft.UI.Windowing
{
    public sealed class AppWindowClosingEventArgs : EventArgs { public bool Cancel { get; set; } }

    public sealed class AppWindowChangedEventArgs : EventArgs { public bool DidVisibilityChange { get; init; } }

    /// <summary>The window's frame: the host's close button raises Closing through <see cref="CloseRequested"/>;
    /// hiding and showing it raise Changed, which the host turns into the window's Stopped and Resumed.</summary>
    public sealed class AppWindow
    {
        public bool IsVisible { get; private set; } = true;
        public event Windows.Foundation.TypedEventHandler<AppWindow, AppWindowClosingEventArgs>? Closing;
        public event Windows.Foundation.TypedEventHandler<AppWindow, AppWindowChangedEventArgs>? Changed;
        public void Hide() => SetVisible(false);
        public void Show() => SetVisible(true);

        private void SetVisible(bool visible)
        {
            if (IsVisible == visible) return;
            IsVisible = visible;
            Changed?.Invoke(this, new AppWindowChangedEventArgs { DidVisibilityChange = true });
        }

        /// <summary>The user closed the window: true when the app let it close.</summary>
        public bool CloseRequested()
        {
            var args = new AppWindowClosingEventArgs();
            Closing?.Invoke(this, args);
            return !args.Cancel;
        }
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);

    public sealed class PointerRoutedEventArgs : EventArgs;
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush;

    public class ImageSource;

    /// <summary>
    /// Its Stretch takes MAUI's enum of the same four values: a second Stretch here would make
    /// the name ambiguous where both namespaces are imported.
    /// </summary>
    public sealed class ImageBrush : Brush
    {
        public ImageSource? ImageSource { get; set; }
        public Microsoft.Maui.Controls.Stretch Stretch { get; set; } = Microsoft.Maui.Controls.Stretch.Fill;
    }
}

namespace Microsoft.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage(Uri uriSource) : ImageSource
    {
        public Uri UriSource { get; } = uriSource;
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class Panel : FrameworkElement { public Brush? Background { get; set; } }

    public class Control : FrameworkElement { public Brush? Background { get; set; } }

    public class Border : FrameworkElement { public Brush? Background { get; set; } }

    public sealed class TimePickedEventArgs(TimeSpan oldTime, TimeSpan newTime) : EventArgs
    {
        public TimeSpan OldTime { get; } = oldTime;
        public TimeSpan NewTime { get; } = newTime;
    }

    /// <summary>
    /// A time flyout. With no screen, ShowAt makes it the open flyout (<see cref="Open"/>) that the
    /// host answers with <see cref="Pick"/> or dismisses with <see cref="Hide"/>.
    /// </summary>
    public sealed class TimePickerFlyout
    {
        public static TimePickerFlyout? Open { get; private set; }
        public string ClockIdentifier { get; set; } = "12HourClock";
        public TimeSpan Time { get; set; }
        public FrameworkElement? Target { get; private set; }
        public event Windows.Foundation.TypedEventHandler<TimePickerFlyout, TimePickedEventArgs>? TimePicked;
        public event EventHandler<object>? Closed;

        public void ShowAt(FrameworkElement placementTarget)
        {
            ArgumentNullException.ThrowIfNull(placementTarget);
            if (Open is { } previous && previous != this) previous.Hide();
            Target = placementTarget;
            Open = this;
        }

        public void Pick(TimeSpan time)
        {
            var old = Time;
            Time = time;
            TimePicked?.Invoke(this, new TimePickedEventArgs(old, time));
            Hide();
        }

        public void Hide()
        {
            if (Open != this) return;
            Open = null;
            Target = null;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
