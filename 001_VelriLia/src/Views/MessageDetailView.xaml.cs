/*
 * Drives the body area of a message detail view: it picks between a sandboxed HTML WebView and a
 * plain-text label, and handles the translation picker popup. UpdateMessageBody is the central
 * refresh, and the other handlers change state such as _bodyBackground, _translation and
 * _showTranslation and then call it again. HTML bodies are truncated on mobile, sanitized, colored
 * by MailBodyPalette and wrapped in a page with a Content-Security-Policy. Links inside that page
 * never navigate it and open externally instead. Asynchronous handlers record the current Message
 * first and drop their results if the displayed message has changed in the meantime.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public partial class MessageDetailView : ContentView
{
    /// <summary>
    /// Applied only on phone and tablet idioms by BuildSafeHtmlDocument, as a count of UTF-16
    /// characters.
    /// </summary>
    private const int MobileHtmlCharacterLimit = 4_194_304;
    private string? _currentHtmlDocument;

    /// <summary>
    /// Inputs of the last HTML source given to the WebView, so UpdateMessageBody rebuilds only when
    /// the body, background mode, theme or external-image setting changes; null means nothing is
    /// rendered.
    /// </summary>
    private (string Html, MailBodyBackground Background, bool Dark, bool ExternalImages)? _renderedHtml;
    private MailBodyBackground _bodyBackground;
    private MailTranslationResult? _translation;
    private bool _showTranslation;
    /// <summary>
    /// Token field that this code only declares.
    /// </summary>
    private CancellationTokenSource? _translationCts;
    /// <summary>
    /// Replaced on each RestoreCachedTranslation call so an earlier lookup can be cancelled.
    /// </summary>
    private CancellationTokenSource? _translationRestoreCts;
    private int _translationSourceIndex;
    private int _translationTargetIndex;
    private int _translationEngineIndex;

    /// <summary>
    /// Demo messages hide the actions and settings buttons, and translation is offered only once
    /// the body is loaded.
    /// </summary>
    private void UpdateMessageBody()
    {
        MessageActionsButton.IsVisible = Message?.IsDemo != true;
        MessageSettingsButton.IsVisible = Message?.IsDemo != true;
        MessageTranslationButton.IsVisible = Message?.BodyIsLoaded == true;
        TranslationToggleBar.IsVisible = _translation != null;
        if (_translation != null)
        {
            OriginalLanguageButton.Text = LanguageName(_translation.SourceLanguage);
            TranslatedLanguageButton.Text = LanguageName(_translation.TargetLanguage);
            // The button for the side currently shown gets the accent background and dark text;
            // the other stays transparent with the theme text color.
            OriginalLanguageButton.BackgroundColor = _showTranslation ? Colors.Transparent : Color.FromArgb(ThemeService.IsDark ? "#00CDE8" : "#08CBE3");
            TranslatedLanguageButton.BackgroundColor = _showTranslation ? Color.FromArgb(ThemeService.IsDark ? "#00CDE8" : "#08CBE3") : Colors.Transparent;
            var ordinary = Color.FromArgb(ThemeService.IsDark ? "#FFFFFF" : "#0B2854");
            var selected = Color.FromArgb("#082733");
            OriginalLanguageButton.TextColor = _showTranslation ? ordinary : selected;
            TranslatedLanguageButton.TextColor = _showTranslation ? selected : ordinary;
        }
        // A translation is always shown as plain text, even for an HTML message, so the WebView is
        // used only for the untranslated HTML body.
        var html = Message?.BodyIsHtml == true && !_showTranslation;
        PlainBodyLabel.Text = html ? string.Empty : _showTranslation && _translation != null ? _translation.Text : Message?.Body ?? string.Empty;
        PlainBodyLabel.IsVisible = !html;
        PlainBodyScroll.IsVisible = !html;
        HtmlBodyView.IsVisible = html;
        // Translated HTML mail takes its colors from the palette chosen for the sanitized
        // original, so switching to the translation keeps the same background and foreground.
        if (_showTranslation && Message?.BodyIsHtml == true)
        {
            var palette = MailBodyPalette.Choose(MailHtmlService.Sanitize(Message.Body), _bodyBackground, ThemeService.IsDark);
            PlainBodyScroll.BackgroundColor = Color.FromArgb(palette.Background);
            PlainBodyLabel.TextColor = Color.FromArgb(palette.Foreground);
        }
        else
        {
            PlainBodyScroll.BackgroundColor = Colors.Transparent;
            PlainBodyLabel.TextColor = Color.FromArgb(ThemeService.IsDark ? "#FFFFFF" : "#0B2854");
        }
        // The background mode selector only affects the WebView, so it is hidden in plain-text
        // mode.
        BodyBackgroundControl.IsVisible = html;
        BodyBackgroundLabel.Text = L.Get("S1656") + (_bodyBackground switch { MailBodyBackground.Light => L.Get("S1774"), MailBodyBackground.Dark => L.Get("S1783"), _ => L.Get("S1718") });
        if (html && Message != null)
        {
            (string Html, MailBodyBackground Background, bool Dark, bool ExternalImages) rendered = (Message.Body, _bodyBackground, ThemeService.IsDark, MailContentSettings.LoadExternalImages);
            // A null cache fails the positional pattern and counts as a mismatch, so the first
            // HTML display always builds a document.
            if (_renderedHtml is not var (body, background, dark, externalImages) ||
                body != rendered.Html || background != rendered.Background ||
                dark != rendered.Dark || externalImages != rendered.ExternalImages)
            {
                _currentHtmlDocument = BuildSafeHtmlDocument(Message.Body);
                HtmlBodyView.Source = new HtmlWebViewSource { Html = _currentHtmlDocument };
                _renderedHtml = rendered;
            }
        }
        else
        {
            // Clearing the cache makes the next switch back to HTML rebuild the source instead of
            // trusting a stale comparison.
            _renderedHtml = null;
            _currentHtmlDocument = null;
            HtmlBodyView.Source = null;
        }
    }

    /// <summary>
    /// Truncation happens before sanitizing, so the sanitizer sees the cut text plus the appended
    /// bold ellipsis paragraph.
    /// </summary>
    private string BuildSafeHtmlDocument(string? html)
    {
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Phone || DeviceInfo.Current.Idiom == DeviceIdiom.Tablet)
            if ((html ?? string.Empty).Length > MobileHtmlCharacterLimit)
                html = (html ?? string.Empty)[..MobileHtmlCharacterLimit] + "<p style=\"font-weight:bold\">…</p>";
        var body = MailHtmlService.Sanitize(html);
        var palette = MailBodyPalette.Choose(body, _bodyBackground, ThemeService.IsDark);
        // The native WebView background is set to the palette color so the area behind the page
        // matches the body CSS.
        HtmlBodyView.BackgroundColor = Color.FromArgb(palette.Background);
        // The CSP meta depends on the external-image setting, and the referrer policy stops image
        // loads from sending the mail's URL. A fresh GUID makes each built document's text
        // distinct, even for identical bodies.
        return $$"""
<!doctype html>
<html>
<head>
    <meta http-equiv="Content-Security-Policy" content="{{MailSecurity.ImageContentSecurityPolicy(MailContentSettings.LoadExternalImages)}}" />
    <meta name="referrer" content="no-referrer" />
    <meta name="elratra-document" content="{{Guid.NewGuid():N}}" />
    <meta name="viewport" content="width=device-width, initial-scale=1.0" />
    <style>
        html, body { margin: 0; padding: 0; background: {{palette.Background}}; color: {{palette.Foreground}}; color-scheme: {{(palette.IsDark ? "dark" : "light")}}; font-family: sans-serif; font-size: 14px; line-height: 1.35; overflow-wrap: anywhere; }
        body { padding: 12px !important; box-sizing: border-box; }
        a { color: {{(palette.IsDark ? "#00D9F5" : "#0075A8")}}; }
        img, table { max-width: 100% !important; height: auto; }
        pre { white-space: pre-wrap; }
    </style>
</head>
<body>{{body}}</body>
</html>
""";
    }

    /// <summary>
    /// Navigation rules in order: the document just loaded is allowed; unparsable or relative URLs
    /// are blocked; about:blank and its fragments are allowed. Everything else is cancelled, and
    /// only http, https and mailto links are handed to the system launcher.
    /// </summary>
    private async void OnHtmlBodyNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (MailHtmlNavigation.IsCurrentDocument(e.Url, _currentHtmlDocument)) return;
        if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri)) { e.Cancel = true; return; }
        if (e.Url == "about:blank" || e.Url.StartsWith("about:blank#", StringComparison.Ordinal)) return;
        // Cancel must be set before the await, because the WebView reads the event args when the
        // handler first yields.
        e.Cancel = true;
        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto)
            await Launcher.Default.OpenAsync(uri);
    }

    private async void OnBodyBackgroundClicked(object? sender, EventArgs e)
    {
        // The selection is ignored if another message was opened while the sheet was up, or if the
        // sheet was dismissed without one of the three options.
        var owner = Message;
        var choice = await AppDialogs.ActionSheetAsync(Application.Current!.Windows[0].Page!, L.Get("S1655"), L.Get("S0994"), null, L.Get("S0118"), L.Get("S1367"), L.Get("S1554"));
        if (!ReferenceEquals(owner, Message) || (choice != L.Get("S0118") && choice != L.Get("S1367") && choice != L.Get("S1554"))) return;
        // The second option maps to Light and the third to Dark. The first falls through to Auto.
        _bodyBackground = choice == L.Get("S1367") ? MailBodyBackground.Light : choice == L.Get("S1554") ? MailBodyBackground.Dark : MailBodyBackground.Auto;
        UpdateMessageBody();
    }

    private void RestoreCachedTranslation(MailMessageSummary message)
    {
        // Any lookup still running for a previous message is cancelled before a new token is
        // created.
        _translationRestoreCts?.Cancel(); _translationRestoreCts?.Dispose();
        _ = RestoreCachedTranslationAsync(message, (_translationRestoreCts = new()).Token);
    }

    private async Task RestoreCachedTranslationAsync(MailMessageSummary message, CancellationToken token)
    {
        try
        {
            // ConfigureAwait(false) resumes off the UI thread, which is why the state change below
            // is marshalled back with InvokeOnMainThreadAsync.
            var cached = await Task.Run(() => _translationService.FindLatestAsync(message), token).ConfigureAwait(false);
            if (cached == null || token.IsCancellationRequested) return;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Both checks repeat on the UI thread, because the message could change between
                // the lookup finishing and this callback running.
                if (token.IsCancellationRequested || !ReferenceEquals(Message, message)) return;
                // A restored translation starts with the original selected; the user switches
                // through the toggle bar.
                _translation = cached; _showTranslation = false; UpdateMessageBody();
            });
        }
        catch (OperationCanceledException) { }
        catch { /* Сохранённый перевод — только удобство; письмо уже показано. */ }
    }

    /// <summary>
    /// Language detection runs off the UI thread. A failure is logged and the overlay is not
    /// opened.
    /// </summary>
    private async void OnTranslationTapped(object? sender, TappedEventArgs e)
    {
        var message = Message;
        if (message == null) return;
        string detected;
        try { detected = await Task.Run(() => MailTranslationService.DetectLanguage(MailTranslationService.ExtractText(message))); }
        catch (Exception ex) { await ErrorLogService.LogAsync(ex, "mail.translation.prepare"); return; }
        if (!ReferenceEquals(Message, message)) return;
        // FindIndex returns -1 when the detected code or UI language is not listed, and Math.Max
        // turns that into index 0.
        _translationSourceIndex = Math.Max(0, Array.FindIndex(TranslationLanguages, x => x.Code == detected));
        // Target indexes refer to TranslationLanguages without its first entry, matching the
        // Skip(1) used everywhere targets are read.
        _translationTargetIndex = Math.Max(0, Array.FindIndex(TranslationLanguages.Skip(1).ToArray(), x => x.Code == L.Language));
        _translationEngines.Clear();
        _translationEngines.Add((MailTranslationEngine.Bergamot, "Bergamot · " + L.Get("TranslationOnDevice")));
        _translationEngines.Add((MailTranslationEngine.Server, L.Get("TranslationServer")));
        _translationEngines.Add((MailTranslationEngine.Yandex, L.Get("TranslationYandexUnavailableLabel")));
        // Index 0 selects the on-device Bergamot engine by default.
        _translationEngineIndex = 0;
        RefreshTranslationOptions();
        TranslationSelectOverlay.IsVisible = false;
        TranslationOverlay.IsVisible = true;
    }

    private void OnTranslationOverlayDismissed(object? sender, TappedEventArgs e)
    {
        TranslationSelectOverlay.IsVisible = false;
        TranslationOverlay.IsVisible = false;
    }

    private void OnTranslationCancelClicked(object? sender, EventArgs e)
    {
        TranslationSelectOverlay.IsVisible = false;
        TranslationOverlay.IsVisible = false;
    }

    private void OnTranslationSelectDismissed(object? sender, TappedEventArgs e) => TranslationSelectOverlay.IsVisible = false;

    private void OnTranslationSourceTapped(object? s, TappedEventArgs e) => ShowTranslationSelect(TranslationSourceAnchor, TranslationLanguages.Select(x => x.Label).ToArray(), _translationSourceIndex, i => { _translationSourceIndex = i; RefreshTranslationOptions(); }, _ => ThinIcon.Globe);
    private void OnTranslationTargetTapped(object? s, TappedEventArgs e) => ShowTranslationSelect(TranslationTargetAnchor, TranslationLanguages.Skip(1).Select(x => x.Label).ToArray(), _translationTargetIndex, i => { _translationTargetIndex = i; RefreshTranslationOptions(); }, _ => ThinIcon.Globe);
    /// <summary>
    /// Server and Yandex entries get a cloud icon; the on-device engine gets the Windows icon.
    /// </summary>
    private void OnTranslationEngineTapped(object? s, TappedEventArgs e) => ShowTranslationSelect(TranslationEngineAnchor, _translationEngines.Select(x => x.Label).ToArray(), _translationEngineIndex, i => { _translationEngineIndex = i; RefreshTranslationOptions(); }, index => _translationEngines[index].Engine is MailTranslationEngine.Server or MailTranslationEngine.Yandex ? ThinIcon.Cloud : ThinIcon.Windows);

    private void ShowTranslationSelect(View anchor, string[] labels, int selected, Action<int> apply, Func<int, ThinIcon> icon)
    {
        TranslationSelectOptions.Children.Clear();
        for (var index = 0; index < labels.Length; index++)
        {
            // Copied into a per-iteration local so each option's callback applies its own index
            // rather than the final loop value.
            var choice = index;
            TranslationSelectOptions.Children.Add(SettingsSelectOption.Create(labels[index], icon(index), index == selected, () =>
            {
                TranslationSelectOverlay.IsVisible = false;
                apply(choice);
            }));
        }
        double x = 0, y = 0;
        // Summing X and Y up the parent chain gives the anchor's position relative to
        // TranslationOverlay, where the popup's absolute bounds are expressed.
        for (Element? current = anchor; current != null && current != TranslationOverlay; current = current.Parent)
            if (current is VisualElement visual)
            {
                x += visual.X; y += visual.Y;
            }
        // The popup is 220–300 wide and never wider than the overlay minus margins. Example: a
        // 400-wide overlay and an anchor 150 wide at x=200 give width 220 and left =
        // clamp(200+150−220 = 130, 8, 172) = 130, right-aligning it with the anchor.
        var width = Math.Min(300d, Math.Max(220d, anchor.Width));
        width = Math.Min(width, Math.Max(1, TranslationOverlay.Width - 16));
        // Each option takes 44 plus 12 of padding, so three engines need 144, capped at 310 or the
        // overlay height minus 16.
        var height = Math.Min(labels.Length * 44 + 12, Math.Min(310d, Math.Max(1, TranslationOverlay.Height - 16)));
        var left = Math.Clamp(x + anchor.Width - width, 8, Math.Max(8, TranslationOverlay.Width - width - 8));
        var top = y + anchor.Height + 4;
        // The popup opens below the anchor, flips above it if it would pass the overlay's bottom
        // margin, and is then clamped to an 8-unit inset.
        if (top + height > TranslationOverlay.Height - 8) top = y - height - 4;
        top = Math.Clamp(top, 8, Math.Max(8, TranslationOverlay.Height - height - 8));
        AbsoluteLayout.SetLayoutBounds(TranslationSelectPopup, new Rect(left, top, width, height));
        TranslationSelectOverlay.IsVisible = true;
    }

    private void RefreshTranslationOptions()
    {
        // Engines are filled in OnTranslationTapped; before that the indexes have nothing to point
        // at.
        if (_translationEngines.Count == 0) return;
        var engine = _translationEngines[_translationEngineIndex].Engine;
        var source = TranslationLanguages[_translationSourceIndex].Code;
        var target = TranslationLanguages.Skip(1).ElementAt(_translationTargetIndex).Code;
        // Automatic source detection is approximated as English when the target is Russian,
        // otherwise Russian; e.g. auto to "ru" checks the "en"→"ru" pair.
        var effectiveSource = source == "auto" ? target == "ru" ? "en" : "ru" : source;
        var pairUnavailable = engine == MailTranslationEngine.Bergamot && !BergamotMailTranslator.Supports(effectiveSource, target) ||
                              engine == MailTranslationEngine.Server && !ServerMailTranslator.Supports(effectiveSource, target);
        var modelRequired = engine == MailTranslationEngine.Bergamot && !pairUnavailable && !BergamotMailTranslator.IsModelInstalled(effectiveSource, target);
        TranslationHintLabel.Text = engine == MailTranslationEngine.Yandex ? L.Get("TranslationYandexUnavailable") :
            engine == MailTranslationEngine.Server ? L.Get("TranslationServerNotice") :
            pairUnavailable ? L.Get("TranslationPairUnavailable") :
            modelRequired ? L.Get("TranslationModelRequired") : L.Get("TranslationLocalNotice");
        TranslationHintBorder.IsVisible = true;
        // The hint stays in the layout and is faded with opacity so the dialog does not change
        // height between engines. InputTransparent stops the invisible hint from taking taps.
        TranslationHintBorder.Opacity = engine is MailTranslationEngine.Server or MailTranslationEngine.Yandex || pairUnavailable || modelRequired ? 1 : 0;
        TranslationHintBorder.InputTransparent = TranslationHintBorder.Opacity == 0;
        TranslationHintIcon.Icon = modelRequired ? ThinIcon.Download : engine is MailTranslationEngine.Server or MailTranslationEngine.Yandex ? ThinIcon.Cloud : ThinIcon.Windows;
        TranslationStartButton.Text = modelRequired ? L.Get("TranslationDownloadModel") : L.Get("TranslationStart");
        // Yandex is listed but can never start, and an unsupported pair disables the button for
        // the chosen engine. A missing Bergamot model keeps the button enabled, but its text
        // changes to a download prompt.
        TranslationStartButton.IsEnabled = !pairUnavailable && engine != MailTranslationEngine.Yandex;
        TranslationSourceValue.Text = TranslationLanguages[_translationSourceIndex].Label;
        TranslationTargetValue.Text = TranslationLanguages.Skip(1).ElementAt(_translationTargetIndex).Label;
        TranslationEngineValue.Text = _translationEngines[_translationEngineIndex].Label;
    }
}
