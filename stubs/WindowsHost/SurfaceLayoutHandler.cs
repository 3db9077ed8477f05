// Stands in for WinUI's panels: a layout, border, content or scroll view measures and arranges its children
// through MAUI's cross-platform layout, as the platform's panels do, within the size the view asks for.
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;

namespace VelriLia.WindowsHost;

internal sealed class SurfaceLayoutHandler() : ViewHandler<IView, object>(ViewMapper)
{
    protected override object CreatePlatformView() => new();

    public override Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
        Desired(VirtualView, widthConstraint, heightConstraint);

    public override void PlatformArrange(Rect frame) => Arrange(VirtualView, frame);

    internal static Size Desired(IView view, double widthConstraint, double heightConstraint)
    {
        var size = ((ICrossPlatformLayout)view).CrossPlatformMeasure(widthConstraint, heightConstraint);
        return new(view.Width >= 0 ? view.Width : Math.Min(size.Width, widthConstraint),
            view.Height >= 0 ? view.Height : Math.Min(size.Height, heightConstraint));
    }

    internal static void Arrange(IView view, Rect frame) =>
        ((ICrossPlatformLayout)view).CrossPlatformArrange(new Rect(0, 0, frame.Width, frame.Height));
}
