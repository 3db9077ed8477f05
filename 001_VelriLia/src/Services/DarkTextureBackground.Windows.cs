/*
 * On Windows, replaces two specific dark solid backgrounds with a stretched texture image while
 * the stored texture preference is on. Register hooks Apply onto the Background mapping of the
 * view, layout, content-view and page handlers, so Apply runs after the normal background has been
 * set on the native control. SetEnabled saves the preference and re-runs that mapping across every
 * window and modal page, so each view ends up either textured or keeping the plain colour the
 * default mapping set.
 */
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using MauiColor = Microsoft.Maui.Graphics.Color;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinPanel = Microsoft.UI.Xaml.Controls.Panel;
using WinControl = Microsoft.UI.Xaml.Controls.Control;
using WinBorder = Microsoft.UI.Xaml.Controls.Border;

namespace VelriLia.Services;

internal static class DarkTextureBackground
{
    /// <summary>
    /// Guards against appending the same mappings again when Register is called more than once.
    /// </summary>
    private static bool _registered;
    private static BitmapImage? _image;
    public static bool Enabled=>ProfileStorage.Get("appearance.texture",true);
    public static void SetEnabled(bool enabled)
    {
        ProfileStorage.Set("appearance.texture",enabled);
        if(Application.Current is null)return;
        var visited=new HashSet<IVisualTreeElement>();
        foreach(var window in Application.Current.Windows)
        {
            InvalidateVisualSubtree(window,visited);
            if(window.Page is null)continue;
            foreach(var modal in window.Page.Navigation.ModalStack)InvalidateVisualSubtree(modal,visited);
        }
    }

    public static void Register()
    {
        if(_registered)return;
        _registered=true;
        ViewHandler.ViewMapper.AppendToMapping("Background",Apply);
        LayoutHandler.Mapper.AppendToMapping("Background",static(handler,view)=>Apply(handler,view));
        ContentViewHandler.Mapper.AppendToMapping("Background",static(handler,view)=>Apply(handler,view));
        PageHandler.Mapper.AppendToMapping("Background",static(handler,view)=>Apply(handler,view));
    }

    private static void Apply(IViewHandler handler,IView view)
    {
        if(!Enabled)return;
        if(view.Background is not SolidPaint{Color:var color})return;
        // Only these two exact colours are textured; any other solid colour, a gradient or a
        // missing background keeps its default rendering.
        if(!color.Equals(MauiColor.FromArgb("#141C23"))&&!color.Equals(MauiColor.FromArgb("#1A232B")))return;
        // The bitmap is loaded once and shared, while each call builds its own brush.
        _image??=new BitmapImage(new Uri("ms-appx:///dark_texture.scale-100.png"));
        var brush=new ImageBrush{ImageSource=_image,Stretch=Stretch.UniformToFill};
        switch(handler.PlatformView)
        {
            case WinPanel panel:panel.Background=brush;break;
            case WinControl control:control.Background=brush;break;
            case WinBorder border:border.Background=brush;break;
        }
    }

    private static void InvalidateVisualSubtree(IVisualTreeElement element,HashSet<IVisualTreeElement> visited)
    {
        // The visited set makes each element refresh once, even when it can be reached from more
        // than one root.
        if(!visited.Add(element))return;
        if(element is VisualElement visual)visual.Handler?.UpdateValue("Background");
        foreach(var child in element.GetVisualChildren())InvalidateVisualSubtree(child,visited);
    }
}
