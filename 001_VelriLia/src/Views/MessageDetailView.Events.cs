/*
 * Handles the message detail view's events: it reacts to user taps, keeps translation state
 * consistent as the bound message changes, and drives the loading spinner. Subscriptions to the
 * theme and mail-content settings events are made on Loaded and removed on Unloaded. Replacing the
 * message cancels in-flight work, clears the translation and re-renders. Translation runs off the
 * UI thread under a CancellationTokenSource held in _translationCts. Each result is checked
 * against the current message and token before _translation and _showTranslation are set and
 * UpdateMessageBody renders them. Hosts call BeginLoading and then CompleteLoading, and receive
 * replies, forwards and attachment requests through awaitable events.
 */
using VelriLia.Models;
using VelriLia.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelriLia.Views;

public partial class MessageDetailView : ContentView
{
    /// <summary>
    /// One translation service per view; TranslateMessageAsync calls it on a thread-pool thread.
    /// </summary>
    private readonly MailTranslationService _translationService = new();
    /// <summary>
    /// Engine and label pairs indexed by _translationEngineIndex; while the list is empty,
    /// OnTranslationStartClicked returns without translating.
    /// </summary>
    private readonly List<(MailTranslationEngine Engine, string Label)> _translationEngines = new();

    public MessageDetailView()
    {
        InitializeComponent();
        // Binding the view to itself lets the markup bind directly to Message, ShowBackButton and
        // ShowCloseButton.
        BindingContext = this;
        // Subscribing on Loaded and unsubscribing on Unloaded keeps a detached view from being
        // referenced and re-rendered by these static events.
        Loaded += (_, _) =>
        {
            ThemeService.Changed += OnThemeChanged;
            MailContentSettings.Changed += OnMailContentSettingsChanged;
            UpdateMessageBody();
            // Если письмо уже загружено — восстанавливаем сохранённый перевод, если он есть.
            if (Message is { BodyIsLoaded: true } message)
                RestoreCachedTranslation(message);
        };
        Unloaded += (_, _) =>
        {
            ThemeService.Changed -= OnThemeChanged;
            MailContentSettings.Changed -= OnMailContentSettingsChanged;
            // Cancelling here stops a pending restore or translation from writing into a view that
            // has left the screen.
            _translationRestoreCts?.Cancel();
            _translationCts?.Cancel();
        };
    }

    private void OnThemeChanged() => UpdateMessageBody();
    /// <summary>
    /// Settings changes are posted to the main thread, while theme changes call UpdateMessageBody
    /// directly on the raising thread.
    /// </summary>
    private void OnMailContentSettingsChanged() => MainThread.BeginInvokeOnMainThread(UpdateMessageBody);
    public MailMessageSummary Message
    {
        get => (MailMessageSummary)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool ShowBackButton
    {
        get => (bool)GetValue(ShowBackButtonProperty);
        set => SetValue(ShowBackButtonProperty, value);
    }

    /// <summary>
    /// Cancelling first matters: a translation still running for the old message then fails its
    /// Message and token checks and drops its result. The body background is reset to Auto for
    /// every new message.
    /// </summary>
    private static void OnMessageChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (MessageDetailView)bindable;
        view._translationCts?.Cancel();
        view._translationRestoreCts?.Cancel();
        view._translation = null;
        view._showTranslation = false;
        view.TranslationOverlay.IsVisible = false;
        view._bodyBackground = MailBodyBackground.Auto;
        view.UpdateMessageBody();
        // Если для загруженного письма уже есть сохранённый перевод, восстанавливаем его
        // без повторного запуска перевода.
        if (newValue is MailMessageSummary message && message.BodyIsLoaded)
            view.RestoreCachedTranslation(message);
    }

    private async void OnBackClicked(object sender, EventArgs e)
        => await Navigation.PopAsync();

    private async void OnBackTapped(object sender, TappedEventArgs e)
        => await Navigation.PopAsync();

    private async void OnSettingsTapped(object sender, TappedEventArgs e)
    {
        if (Message is not null && SettingsRequested is not null)
            await SettingsRequested(Message);
    }

    private async void OnMessageActionsTapped(object sender, TappedEventArgs e)
    {
        if (Message is null)
            return;

        // The choice is matched by comparing returned text with fresh L.Get calls, so this relies
        // on each key yielding the same string both times.
        var selected = await AppDialogs.ActionSheetAsync(
            Application.Current!.Windows[0].Page!,
            L.Get("S0360"),
            L.Get("S0994"),
            null,
            L.Get("S0960"),
            L.Get("S1090"));
        // If the matching event has no subscriber, the tap does nothing.
        if (selected == L.Get("S0960") && ReplyRequested is not null)
            await ReplyRequested(Message);
        else if (selected == L.Get("S1090") && ForwardRequested is not null)
            await ForwardRequested(Message);
    }

    private async void OnAttachmentTapped(object sender, TappedEventArgs e)
    {
        if (Message is null)
            return;

        if (e.Parameter is MailAttachmentInfo attachment && AttachmentRequested is not null)
            await AttachmentRequested(Message, attachment);
    }

    private async void OnAttachmentOpenClicked(object sender, EventArgs e)
    {
        // Open buttons carry the attachment in CommandParameter; a sender of any other shape is
        // ignored.
        if (Message is null || sender is not Button { CommandParameter: MailAttachmentInfo attachment })
            return;

        if (AttachmentRequested is not null)
            await AttachmentRequested(Message, attachment);
    }

    private async void OnAttachmentDownloadTapped(object sender, TappedEventArgs e)
    {
        if (Message is null)
            return;

        if (e.Parameter is MailAttachmentInfo attachment && AttachmentDownloadRequested is not null)
            await AttachmentDownloadRequested(Message, attachment);
    }

    private async void OnTranslationStartClicked(object sender, EventArgs e)
    {
        var message = Message;
        if (message is null || _translationEngines.Count == 0)
            return;

        // Отменяем возможную запланированную загрузку оффлайн-копии из кэша
        // этого же письма — иначе она могла бы затереть новый перевод.
        _translationRestoreCts?.Cancel();

        // «Авто» распознаёт исходный язык только ИИ-сервис. Локальный Bergamot
        // направление само не определяет — для него подставляется запасной исходный
        // язык: русский, а если целевой — русский, то английский.
        var source = TranslationLanguages[_translationSourceIndex].Code;
        // The first language entry is not offered as a target, so target index 0 maps to
        // TranslationLanguages[1].
        var target = TranslationLanguages.Skip(1).ElementAt(_translationTargetIndex).Code;
        var engine = _translationEngines[_translationEngineIndex].Engine;
        // Example: source auto with target ru gives en; source auto with target de gives ru.
        if (source == "auto" && engine == MailTranslationEngine.Bergamot)
            source = target == "ru" ? "en" : "ru";

        // Bergamot работает на устройстве, офлайн, по одной модели на каждое
        // направление — при первом выборе этого направления сначала скачиваем
        // его модель, с подсказкой под кнопкой.
        if (engine == MailTranslationEngine.Bergamot && !BergamotMailTranslator.IsModelInstalled(source, target))
        {
            try
            {
                TranslationStartButton.IsEnabled = false;
                TranslationStartButton.Text = L.Get("TranslationDownloadingModel");
                TranslationHintLabel.Text = L.Get("TranslationDownloadingModel");
                // The download uses CancellationToken.None, so changing message or unloading the
                // view does not stop it.
                await BergamotModelDownloader.DownloadAsync(source, target, CancellationToken.None);
                // After a successful download the method still returns without translating; the
                // user must press start again.
                RefreshTranslationOptions();
            }
            catch
            {
                TranslationHintLabel.Text = L.Get("TranslationModelDownloadFailed");
            }
            finally
            {
                TranslationStartButton.IsEnabled = true;
            }
            return;
        }

        // The overlay is hidden before translating, and the loading panel takes its place until
        // the finally block.
        TranslationOverlay.IsVisible = false;
        await TranslateMessageAsync(message, source, target, engine);
    }

    private async Task TranslateMessageAsync(MailMessageSummary message, string source, string target, MailTranslationEngine engine)
    {
        // The previous run is cancelled and replaced; the local copy lets later checks tell
        // whether this run is still the newest.
        _translationCts?.Cancel();
        var cancellation = _translationCts = new CancellationTokenSource();
        try
        {
            MessageLoadingText.Text = L.Get("TranslationWorking");
            MessageLoadingPanel.IsVisible = true;
            MessageLoadingSpinner.IsRunning = true;
            // The token goes both to Task.Run and to the service, so cancellation can stop the
            // call before it starts or during the work.
            var translation = await Task.Run(
                () => _translationService.TranslateAsync(message, source, target, engine, cancellation.Token),
                cancellation.Token);
            // A result is dropped if it was cancelled, if the message changed, or if a newer
            // translation has taken over _translationCts.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(Message, message) || !ReferenceEquals(_translationCts, cancellation))
                return;

            _translation = translation;
            _showTranslation = true;
            UpdateMessageBody();
            // A non-null Remaining value is shown to the user in a formatted alert after the
            // translated body is rendered.
            if (translation.Remaining is { } remaining)
                await AppDialogs.AlertAsync(Application.Current!.Windows[0].Page!, L.Get("TranslationTitle"),
                    L.F("TranslationRemaining", remaining), L.Get("S0946"));
        }
        catch (OperationCanceledException)
        {
            // Письмо сменилось или перевод отменён.
        }
        catch (Exception ex)
        {
            // Errors are shown only while this message is still displayed and the run was not
            // cancelled.
            if (!cancellation.IsCancellationRequested && ReferenceEquals(Message, message))
                await AppDialogs.AlertAsync(Application.Current!.Windows[0].Page!, L.Get("TranslationTitle"), ex.Message, L.Get("S0946"));
        }
        finally
        {
            // Only the run that still owns _translationCts clears it and hides the spinner; a
            // superseded run leaves the UI to the newer one. The source is disposed in every case.
            if (ReferenceEquals(_translationCts, cancellation))
            {
                _translationCts = null;
                if (ReferenceEquals(Message, message))
                {
                    MessageLoadingSpinner.IsRunning = false;
                    MessageLoadingPanel.IsVisible = false;
                    MessageContentScroll.IsVisible = true;
                }
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Switches back to the original text without discarding _translation, so the translated
    /// version can be shown again without another request.
    /// </summary>
    private void OnOriginalLanguageClicked(object sender, EventArgs e)
    {
        _showTranslation = false;
        UpdateMessageBody();
    }

    private void OnTranslatedLanguageClicked(object sender, EventArgs e)
    {
        _showTranslation = true;
        UpdateMessageBody();
    }

    /// <summary>
    /// Russian and English names are localized, the rest are fixed native names, and any other
    /// code, auto included, gets the auto label.
    /// </summary>
    private static string LanguageName(string code) => code switch
    {
        "ru" => L.Get("TranslationRussian"),
        "en" => L.Get("TranslationEnglish"),
        "de" => "Deutsch",
        "fr" => "Français",
        "es" => "Español",
        "it" => "Italiano",
        "pt" => "Português",
        "zh" => "中文",
        "ja" => "日本語",
        "ko" => "한국어",
        "tr" => "Türkçe",
        "uk" => "Українська",
        "pl" => "Polski",
        _ => L.Get("TranslationAuto")
    };

    /// <summary>
    /// Hides the content and shows the spinner with loading text until CompleteLoading is called.
    /// </summary>
    public void BeginLoading()
    {
        MessageContentScroll.IsVisible = false;
        MessageLoadingText.Text = L.Get("S0437");
        MessageLoadingPanel.IsVisible = true;
        MessageLoadingSpinner.IsRunning = true;
    }

    /// <summary>
    /// On success the content is shown, rendered and any cached translation restored; on failure
    /// the panel stays visible with the spinner stopped and error text.
    /// </summary>
    public void CompleteLoading(bool success)
    {
        MessageLoadingSpinner.IsRunning = false;
        MessageLoadingPanel.IsVisible = !success;
        MessageContentScroll.IsVisible = success;

        if (success)
        {
            UpdateMessageBody();
            // Письмо загрузилось — восстанавливаем сохранённый перевод, если он есть.
            if (Message is { } loaded)
                RestoreCachedTranslation(loaded);
        }
        else
            MessageLoadingText.Text = L.Get("S0743");
    }


    /// <summary>
    /// Handlers return Task so the view can await them; with several subscribers only the last
    /// handler's Task is awaited.
    /// </summary>
    public event Func<MailMessageSummary, System.Threading.Tasks.Task>? SettingsRequested;

    public event EventHandler? CloseRequested;

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    private void OnCloseTapped(object sender, TappedEventArgs e)
        => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Walks up the parent chain to the containing page instead of using the first window's page,
    /// and does nothing if the view is not attached.
    /// </summary>
    private async void OnAuthenticationInfoTapped(object? sender, TappedEventArgs e)
    {
        var message = Message;
        // The alert appears only for messages whose domain passed authentication.
        if (message is null || !message.HasAuthenticatedDomain)
            return;
        Page? page = null;
        for (Element? current = this; current is not null; current = current.Parent)
        {
            if (current is Page p)
            {
                page = p;
                break;
            }
        }
        if (page is null)
            return;
        await AppDialogs.AlertAsync(page, L.Get("MailDomainVerified"), message.AuthenticationDescription, L.Get("S0463"));
    }

    public event Func<MailMessageSummary, System.Threading.Tasks.Task>? ReplyRequested;
    public event Func<MailMessageSummary, System.Threading.Tasks.Task>? ForwardRequested;
    public event Func<MailMessageSummary, MailAttachmentInfo, System.Threading.Tasks.Task>? AttachmentRequested;
    public event Func<MailMessageSummary, MailAttachmentInfo, System.Threading.Tasks.Task>? AttachmentDownloadRequested;
}
