/*
 * Hosts an HTML mail editor inside a WebView. LoadDocument fills a page template with theme
 * colors, a fresh id and the JSON-encoded starting HTML, then loads it. The page reports edits and
 * link requests by navigating to custom-scheme URLs, which OnNavigating intercepts and cancels.
 * Html and Text always hold sanitized content, read either from those change URLs or on demand
 * through CaptureAsync.
 */
using System.Text;
using System.Text.Json;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class RichMailEditor : WebView
{
    /// <summary>
    /// Set only after a successful navigation and cleared by each LoadDocument, so CaptureAsync
    /// refuses to run before the new page has loaded.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Blocks a second link prompt while RequestLink is still awaited.
    /// </summary>
    bool _linkOpen;
    /// <summary>
    /// Remembers the generated source so the editor's own page load is not cancelled.
    /// </summary>
    string? _currentDocument;
    public string Html { get; private set; } = "";
    public string Text { get; private set; } = "";
    public Func<Task<string?>>? RequestLink { get; set; }

    public RichMailEditor()
    {
        HeightRequest = 330;
        Navigating += OnNavigating;
        Navigated += (_, e) =>
        {
            if (e.Result == WebNavigationResult.Success) _ready = true;
        };
    }

    public void LoadDocument(string text, string? html)
    {
        _ready = false;
        // With no HTML, Text keeps the caller's text unchanged; otherwise Text is derived from the
        // sanitized HTML.
        Html = string.IsNullOrEmpty(html) ? ComposeFormatting.FromText(text) : ComposeFormatting.Sanitize(html);
        Text = string.IsNullOrEmpty(html) ? text : ComposeFormatting.Plain(Html);
        var dark = ThemeService.IsDark;
        // Serializing Html yields a quoted script string literal, and the new GUID makes every
        // generated source distinct.
        var source = Document.Replace("__BACKGROUND__", dark ? "#243440" : "#E2F3FC")
            .Replace("__TEXT__", dark ? "#F3F6FA" : "#18324A")
            .Replace("__DOCUMENT_ID__", Guid.NewGuid().ToString("N"))
            .Replace("__INITIAL__", JsonSerializer.Serialize(Html));
        _currentDocument = source;
        BackgroundColor = Color.FromArgb(dark ? "#243440" : "#E2F3FC");
        Source = new HtmlWebViewSource { Html = source };
    }

    public async Task CaptureAsync()
    {
        if (!_ready) throw new InvalidOperationException(L.Get("S1345"));
        var json = await EvaluateJavaScriptAsync("JSON.stringify({html:document.getElementById('editor').innerHTML})");
        using var document = JsonDocument.Parse(json);
        // Handles results returned either as the object itself or as a JSON string that wraps it.
        ReadSnapshot(document.RootElement.ValueKind == JsonValueKind.String ? document.RootElement.GetString()! : json);
    }

    private void ReadSnapshot(string json)
    {
        using var document = JsonDocument.Parse(json);
        Html = ComposeFormatting.Sanitize(document.RootElement.GetProperty("html").GetString());
        Text = ComposeFormatting.Plain(Html);
    }

    private async void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (MailHtmlNavigation.IsCurrentDocument(e.Url, _currentDocument)) return;
        if (e.Url == "about:blank" || e.Url.StartsWith("about:blank#", StringComparison.Ordinal)) return;
        // Cancels every other URL, so the WebView never leaves the editor page.
        e.Cancel = true;
        try
        {
            // The fragment carries URL-escaped JSON with an html property, parsed the same way as
            // a capture.
            if (e.Url.StartsWith("elratra-compose://changed/", StringComparison.Ordinal))
                ReadSnapshot(Uri.UnescapeDataString(new Uri(e.Url).Fragment.TrimStart('#')));
            else if (e.Url.StartsWith("elratra-compose://link", StringComparison.Ordinal) && !_linkOpen && RequestLink != null)
            {
                _linkOpen = true;
                try
                {
                    var value = await RequestLink();
                    // A null result or one rejected by IsSafeLink inserts nothing.
                    if (value != null && ComposeFormatting.IsSafeLink(value))
                        await EvaluateJavaScriptAsync("window.addLink(" + JsonSerializer.Serialize(value) + ")");
                }
                finally
                {
                    _linkOpen = false;
                }
            }
        }
        catch (Exception exception)
        {
            // The async void handler logs failures instead of letting them escape.
            await ErrorLogService.LogAsync(exception, "mail.compose.editor");
        }
    }

    static readonly string Document = L.Get("S0026");
}
