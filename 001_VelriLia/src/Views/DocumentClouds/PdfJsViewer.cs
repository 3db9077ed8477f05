namespace VelriLia.Views.DocumentClouds;

/// <summary>The web view that hosts the PDF viewer; WarmUp builds it ahead of the first document.</summary>
public static class PdfJsViewer
{
    private static WebView? _prepared;

    /// <summary>Creates the web view once on the main thread; later calls keep the prepared one.</summary>
    public static void WarmUp() => MainThread.BeginInvokeOnMainThread(() => _prepared ??= new WebView());

}
