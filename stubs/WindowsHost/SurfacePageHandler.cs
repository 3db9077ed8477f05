// Stands in for WinUI's page handler: a page's native view is a panel, and mapping Background first
// gives it the plain colour (no brush here), then the app's own Background mappings run.
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;

namespace VelriLia.WindowsHost;

internal sealed class SurfacePageHandler() : PageHandler(Map)
{
    private static readonly PropertyMapper<IContentView, IPageHandler> Map = new(Mapper);

    static SurfacePageHandler() =>
        Map.PrependToMapping("Background", (handler, _) => ((Microsoft.UI.Xaml.Controls.Panel)handler.PlatformView).Background = null);

    protected override object CreatePlatformView() => new Microsoft.UI.Xaml.Controls.Panel();

    public override Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
        SurfaceLayoutHandler.Desired(VirtualView, widthConstraint, heightConstraint);

    public override void PlatformArrange(Rect frame) => SurfaceLayoutHandler.Arrange(VirtualView, frame);
}
