// Stand-in for the platform's web view (WebView2): a loaded page reports its navigation, and scripts the app
// evaluates run in Jint against the page's editable area, which holds what the user typed into the view.
using Jint;
using Microsoft.Maui.Handlers;

namespace VelriLia.WindowsHost;

internal sealed class PageView() : ViewHandler<IWebView, object>(Map, Commands)
{
    private static readonly PropertyMapper<IWebView, PageView> Map = new(ViewMapper)
    {
        [nameof(IWebView.Source)] = (_, view) => view.Navigated(WebNavigationEvent.NewPage, (view as WebView)?.Source is UrlWebViewSource url ? url.Url : "about:blank", WebNavigationResult.Success),
    };

    private static readonly CommandMapper<IWebView, PageView> Commands = new(ViewCommandMapper)
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, request) =>
            ((EvaluateJavaScriptAsyncRequest)request!).SetResult(handler.Evaluate(((EvaluateJavaScriptAsyncRequest)request!).Script)),
    };

    /// <summary>The HTML of the page's editable area.</summary>
    public string Typed { get; set; } = "";

    protected override object CreatePlatformView() => new();

    private string Evaluate(string script)
    {
        var engine = new Engine().SetValue("typed", Typed);
        engine.Execute("var document = { getElementById: function () { return { innerHTML: typed }; } };");
        try { return engine.Evaluate(script).ToString(); }
        catch (Jint.Runtime.JavaScriptException) { return "null"; }
    }
}
