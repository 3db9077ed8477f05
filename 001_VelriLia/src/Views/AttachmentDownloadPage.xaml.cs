/*
 * Downloads one mail attachment the first time the page appears, shows its progress and the
 * attachment cache size, and then lets the user open or save the downloaded copy. DownloadAsync
 * stores its result in _downloaded. The open and save handlers act on that result and do nothing
 * while it is null. Clearing the cache sets it back to null and hides the completed actions. The
 * cancel button and the back gesture share one CancellationTokenSource, and saving uses the
 * Windows file picker bound to the app's first window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using VelriLia.Models;
using VelriLia.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace VelriLia.Views {

    public partial class AttachmentDownloadPage : ContentPage {
        private readonly MailProviderSettings _provider;
        private readonly string _email;
        private readonly string _password;
        private readonly MailMessageSummary _message;
        private readonly MailAttachmentInfo _attachment;
        private readonly MailOperationService _operations = new MailOperationService();
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Set only after a successful download and reset to null when the cache is cleared; null
        /// means open and save have nothing to act on.
        /// </summary>
        private MailOperationService.DownloadedAttachment _downloaded;
        /// <summary>
        /// OnAppearing can run again each time the page comes back into view, so this flag keeps a
        /// second download from starting.
        /// </summary>
        private bool _started;

        public AttachmentDownloadPage(MailProviderSettings provider, string email, string password, MailMessageSummary message, MailAttachmentInfo attachment) {
            InitializeComponent();
            _provider = provider;
            _email = email;
            _password = password;
            _message = message;
            _attachment = attachment;
            FileNameLabel.Text = attachment.FileName;
            FileSizeLabel.Text = attachment.SizeText;
            UpdateCacheSize();
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            if (_started) {
                return;
            }
            _started = true;
            // The task is discarded without awaiting because DownloadAsync catches every exception
            // itself and reports it in StatusLabel.
            _ = DownloadAsync();
        }

        private async Task DownloadAsync() {
            // Before the first download starts this field is null, so the ?. calls in the cancel
            // and back handlers do nothing.
            _cancellation = new CancellationTokenSource();
            // Progress<T> posts its callback to the context it was created on, here the UI thread,
            // so the controls can be set directly. The value is a fraction, so 0.42 formatted with
            // P0 shows as 42 percent.
            var progress = new Progress<double>(value => {
                DownloadProgress.Progress = value;
                StatusLabel.Text = L.F("S0454", string.Format(L.Culture, "{0:P0}", value));
            });
            try {
                _downloaded = await _operations.DownloadAttachmentAsync(_provider, _email, _password, _message.FolderId, _message.RemoteUid, _attachment, progress, _cancellation.Token);
                DownloadProgress.Progress = 1d;
                StatusLabel.Text = L.Get("S1637");
                CancelButton.IsVisible = false;
                CompletedActions.IsVisible = true;
                UpdateCacheSize();
            }
            catch (OperationCanceledException) {
                StatusLabel.Text = L.Get("S0449");
                CancelButton.IsVisible = false;
            }
            catch (Exception ex) {
                // The error is logged under a fixed category key, and the returned error supplies
                // the text shown to the user.
                AppError error = await ErrorLogService.LogAsync(ex, "mail.attachment.download", null, true);
                StatusLabel.Text = error.DisplayText;
                StatusLabel.TextColor = Color.FromArgb("#C94A58");
                CancelButton.IsVisible = false;
            }
        }

        private void OnCancelClicked(object sender, EventArgs e) {
            _cancellation?.Cancel();
        }

        private async void OnBackTapped(object sender, TappedEventArgs e) {
            // Asks any running download to stop before the page is popped; once the download has
            // finished this has no effect.
            _cancellation?.Cancel();
            await Navigation.PopAsync();
        }

        private async void OnOpenClicked(object sender, EventArgs e) {
            if (_downloaded == null) {
                return;
            }
            // If MailSecurity rejects the file name, the user only gets an alert and the file is
            // never launched.
            if (!MailSecurity.CanOpen(_downloaded.FileName)) {
                await AppDialogs.AlertAsync(this, L.Get("S0979"), L.Get("S1693"), L.Get("S1226"));
                return;
            }
            // The file is opened only if the user picks the first button of this confirmation.
            if (!await AppDialogs.AlertAsync(this, L.Get("S0985"), L.Get("S0978"), L.Get("S0982"), L.Get("S0994"))) {
                return;
            }
            try {
                // The launcher receives the path that PrepareAsync returns, not the cached
                // download path.
                string preparedPath = await ExternalFileAccess.PrepareAsync(_downloaded.Path, _downloaded.FileName);
                await Launcher.Default.OpenAsync(new OpenFileRequest(_downloaded.FileName, new ReadOnlyFile(preparedPath, _downloaded.ContentType)));
            }
            catch (Exception ex) {
                Label statusLabel = StatusLabel;
                AppError error = await ErrorLogService.LogAsync(ex, "mail.attachment.open", null, true);
                statusLabel.Text = error.DisplayText;
            }
        }

        private async void OnSaveClicked(object sender, EventArgs e) {
            if (_downloaded == null) {
                return;
            }
            try {
                var picker = new FileSavePicker {
                    SuggestedFileName = Path.GetFileNameWithoutExtension(_downloaded.FileName)
                };
                // The extension becomes the only file type choice; a name with no extension, such
                // as "report", falls back to ".bin" so the picker still has a type.
                string extension = Path.GetExtension(_downloaded.FileName);
                if (string.IsNullOrWhiteSpace(extension)) {
                    extension = ".bin";
                }
                picker.FileTypeChoices.Add(L.Get("S1815"), new List<string> { extension });
                // On Windows the picker needs a native window handle, taken from the first of the
                // app's windows.
                var window = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
                if (window == null) {
                    throw new InvalidOperationException(L.Get("S1801"));
                }
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                StorageFile file = await picker.PickSaveFileAsync();
                // A null file means the picker was dismissed, so nothing is written.
                if (file == null) {
                    return;
                }
                // The chosen path is marked before any bytes are copied into it.
                await MailSecurity.MarkDownloadedAsync(file.Path);
                await using FileStream source = File.OpenRead(_downloaded.Path);
                await using Stream target = await file.OpenStreamForWriteAsync();
                // Truncates a file chosen for overwrite so that a shorter attachment leaves no old
                // bytes at the end.
                target.SetLength(0L);
                await source.CopyToAsync(target);
            }
            catch (Exception ex) {
                Label statusLabel = StatusLabel;
                AppError error = await ErrorLogService.LogAsync(ex, "mail.attachment.save", null, true);
                statusLabel.Text = error.DisplayText;
            }
        }

        private async void OnClearCacheClicked(object sender, EventArgs e) {
            (long size, int count) = MailOperationService.GetAttachmentCacheSize();
            // Only the count matters here; an empty cache skips the confirmation entirely.
            if (count == 0) {
                return;
            }
            if (!await AppDialogs.AlertAsync(this, L.Get("S1040"), L.F("S0160", count), L.Get("S1030"), L.Get("S0994"))) {
                return;
            }
            MailOperationService.ClearAttachmentCache();
            // The file behind _downloaded may now be deleted, so the reference is dropped and open
            // and save are hidden.
            _downloaded = null;
            CompletedActions.IsVisible = false;
            StatusLabel.Text = L.Get("S0617");
            UpdateCacheSize();
        }

        private void UpdateCacheSize() {
            (long size, int count) = MailOperationService.GetAttachmentCacheSize();
            CacheSizeLabel.Text = L.F("S0169", count, FormatSize(size));
        }

        /// <summary>
        /// Uses megabytes from 1048576 bytes up and kilobytes below that, with one optional
        /// decimal: 1572864 bytes gives 1.5 in the MB text and 512 bytes gives 0.5 in the KB text.
        /// </summary>
        private static string FormatSize(long bytes) {
            if (bytes >= 1048576L) {
                return L.F("S0106", string.Format(L.Culture, "{0:0.#}", bytes / 1024d / 1024d));
            }
            return L.F("S0105", string.Format(L.Culture, "{0:0.#}", bytes / 1024d));
        }
    }
}
