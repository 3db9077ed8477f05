/*
 * Wires the main page's settings, help, account filtering and jump from a recent document to its
 * mail message into the page's panels. Most settings handlers read and write static settings
 * helpers and update their value labels, and the language and display-format choices can call
 * ProfileStorage.Restart. The _refreshingGeneralSettings flag is raised while
 * RefreshGeneralSettings copies stored values into controls, so toggle handlers ignore those
 * programmatic changes instead of writing them back. Help records the panel it was opened from in
 * _helpOrigin and returns there on back. Account checkboxes and the home mail scope decide which
 * accounts the inbox view model shows.
 */
using VelriLia.Maintenance;
using VelriLia.Services;
using System.Collections;
using VelriLia.ViewModels;
using VelriLia.Models;
using VelriLia.Views;
namespace VelriLia;

public partial class MainPage
{
        /// <summary>
        /// Looks up the cached message by account, folder and UID first, and shows an alert and
        /// stops if it isn't cached. Otherwise it leaves the document view, switches to the mail
        /// panel on the message's folder, reloads that folder from cache and opens the message.
        /// </summary>
        private async Task GoToDocumentMailAsync(RecentDocument document)
        {
            var message = await _mailCacheService.GetMessageAsync(document.AccountEmail, document.FolderId, document.MessageUid);
            if (message == null)
            {
                await Views.AppDialogs.AlertAsync(this, L.Get("S1104"), L.Get("S0542"), L.Get("S0463"));
                return;
            }
            // Pops only when the document page is on top of the stack, so any other page is left
            // in place.
            if (_documentPage != null && Navigation.NavigationStack.LastOrDefault() == _documentPage) await Navigation.PopAsync();
            LeaveAssistant();LeaveDocuments();_isMoreOpen=_isCalendarOpen=false;CalendarPanel.IsVisible=MorePanel.IsVisible=false;MailPanel.IsVisible=true;
            // Clears the local folder selection and the search text before the reload, so the
            // message's server folder is the one selected.
            _selectedLocalFolderId=null;_selectedFolderId=document.FolderId;CurrentFolderTitleLabel.Text=MailFolderIds.GetDisplayName(document.FolderId);SearchEntry.Text="";
            if (BindingContext is InboxViewModel inbox) inbox.SetFolder(document.FolderId);
            UpdateFolderSelection(); await ReloadSelectedFolderFromCacheAsync();
            // Goes through the tap handler, so the message opens the same way as when the user
            // taps its row.
            OnMessageTapped(this,new TappedEventArgs(message));
        }
        private void InitializeErrorBanner()
        {
            // Rebinds on every size change of the page root as well as on Loaded.
            PageRoot.SizeChanged += (_, _) => BindServicesToGrid();
            Loaded += (_,_) =>
            {
                BindServicesToGrid();ErrorReportPrompt.Presenter=ErrorBanner.ShowAsync;
                ErrorReportPrompt.DismissRequested+=ErrorBanner.Dismiss;
            };
            Unloaded += (_,_) =>
            {
                // Delegate equality compares target and method, so the presenter is cleared only
                // while it still points at this banner's ShowAsync and is left alone if something
                // else has replaced it.
                if (ErrorReportPrompt.Presenter==new Func<AppError,ErrorReport,Func<Task<bool>>,Task>(ErrorBanner.ShowAsync)) ErrorReportPrompt.Presenter=null;
                ErrorReportPrompt.DismissRequested-=ErrorBanner.Dismiss;ErrorBanner.Dismiss();
            };
        }
        
        /// <summary>
        /// Rebuilds the list from scratch, with one row per connected account: provider icon, email
        /// truncated in the middle, and a checkbox that starts from IsEnabled. With no accounts, a
        /// single muted placeholder label is added instead.
        /// </summary>
        private void RenderFolderAccounts()
        {
            FolderAccountsList.Clear();
            foreach (var account in _connectedAccounts)
            {
                var row = new Grid { ColumnDefinitions = {new ColumnDefinition(new GridLength(24)),new ColumnDefinition(GridLength.Star),new ColumnDefinition(new GridLength(40))},ColumnSpacing=8,Padding=new Thickness(18,2),MinimumHeightRequest=44 };
                row.Add(HomePanel.ProviderIcon(account));
                var name=DocumentUi.Text(account.AccountEmail,13);name.MaxLines=1;name.LineBreakMode=LineBreakMode.MiddleTruncation;row.Add(name,1);
                // The account is the checkbox's BindingContext, so the shared CheckedChanged
                // handler can tell which account was toggled.
                var check=new CheckBox{BindingContext=account,IsChecked=account.IsEnabled,WidthRequest=40,HeightRequest=40,Color=ThemeService.Accent,HorizontalOptions=LayoutOptions.End,VerticalOptions=LayoutOptions.Center};
                SemanticProperties.SetDescription(check,L.F("S1212",account.AccountEmail));
                // Tapping the name flips the checkbox, which raises the same CheckedChanged event
                // as tapping the box itself.
                check.CheckedChanged+=OnAccountVisibilityChanged; var gesture=new TapGestureRecognizer();gesture.Tapped+=(_,_)=>check.IsChecked=!check.IsChecked;name.GestureRecognizers.Add(gesture);global::VelriLia.Behaviors.ClickableHover.SetIsEnabled(name,true);row.Add(check,2);FolderAccountsList.Add(row);
            }
            if (_connectedAccounts.Count==0)
            {
                var empty=DocumentUi.Text(L.Get("S0867"),13,muted:true);empty.Margin=new Thickness(18,8);
                FolderAccountsList.Add(empty);
            }
        }
/// <summary>
/// Index 0 is Russian and 1 is English. The current index is 1 only when L.Language is "en", so any
/// other language shows Russian as selected.
/// </summary>
private void OnLanguageTapped(object sender, TappedEventArgs e)
{
    var russian=L.Get("LanguageRussian");
    var english=L.Get("LanguageEnglish");
    ShowSettingsSelect(
        LanguageValueAnchor,
        [russian, english],
        [ThinIcon.Globe, ThinIcon.Globe],
        L.Language=="en"?1:0,
        s =>ApplyLanguageAsync(s==1 ? "en" : "ru", s==1 ? english : russian));
}
/// <summary>
/// Saves the preference and the label before the check, so choosing the running language still
/// stores it but shows no prompt. For example, running "ru" and picking English stores "en" and
/// asks to restart now or later.
/// </summary>
private async Task ApplyLanguageAsync(string v, string l)
{
    Preferences.Default.Set("ui.language",v);
    LanguageValueLabel.Text=l;
    if (v == L.Language) return;
    if (await Views.AppDialogs.AlertAsync(this,L.Get("LanguageTitle"),L.Get("LanguageRestartHint"),L.Get("LanguageRestart"),L.Get("LanguageLater")))
        ProfileStorage.Restart();
}
private async void OnPrivacyTapped(object sender, TappedEventArgs e)
{
    // Opens the page only when no modal is showing, so a second tap can't stack a second copy.
    if (Navigation.ModalStack.Count == 0)
        await Navigation.PushModalAsync(new Views.PrivacySettingsPage());
}
private async void OnPerformanceResultsClicked(object sender, EventArgs e)
{
    if (Navigation.ModalStack.Count == 0)
        await Navigation.PushModalAsync(new Views.PerformanceDiagnosticsPage());
}
private async void OnBottomNavigationSettingsTapped(object sender,TappedEventArgs e){if(Navigation.ModalStack.Count==0)await Navigation.PushModalAsync(new Views.BottomNavigationSettingsPage());}
private async void OnTelegramSettingsTapped(object sender,TappedEventArgs e){if(Navigation.ModalStack.Count==0)await Navigation.PushModalAsync(new Views.TelegramSettingsPage());}
private void OnMemorySettingsTapped(object sender, TappedEventArgs e)
{
    MemorySettingsDetails.IsVisible = !MemorySettingsDetails.IsVisible;
    // The disclosure icon turns 90 degrees while the details are expanded and goes back to 0 when
    // they are collapsed.
    MemoryDisclosureIcon.Rotation = MemorySettingsDetails.IsVisible ? 90 : 0;
}
private void OnMailDiagnosticsTapped(object sender, TappedEventArgs e)
{
    MailDiagnosticsLabel.IsVisible = !MailDiagnosticsLabel.IsVisible;MailDiagnosticsDisclosureIcon.Rotation=MailDiagnosticsLabel.IsVisible?90:0;
}
private void OnErrorLogDetailsTapped(object sender,TappedEventArgs e)
{
    ErrorLogDetails.IsVisible=!ErrorLogDetails.IsVisible;ErrorLogDisclosureIcon.Rotation=ErrorLogDetails.IsVisible?90:0;
}
private void RefreshGeneralSettings()
 {
    // The stored language defaults to "ru", so an unset preference shows the Russian label.
    LanguageValueLabel.Text=L.Get(Preferences.Default.Get("ui.language","ru")=="en"?"LanguageEnglish":"LanguageRussian");
    RefreshCloudLogout();ErrorReportingValue.Text=ErrorReportingSettings.Label;PerformanceValue.Text=PerformanceSettings.Label;
    _refreshingGeneralSettings=true;UpdateThemeValue();DisplayFormatValueLabel.Text=DisplayFormatSettings.Label;
TextureBackgroundSwitch.IsToggled=DarkTextureBackground.Enabled;
    SettingsVersionLabel.Text=L.F("S0214",AppInfo.Current.VersionString);
    _refreshingGeneralSettings=false;
    // The flag is reset in finally, so an exception while filling the Windows controls can't leave
    // the toggle handlers switched off.
    _refreshingGeneralSettings=true;try
    {
        WindowsGeneralContent.IsVisible=true;DisplayFormatSelectorAnchor.IsVisible=true;WindowCloseValueLabel.Text=WindowCloseSettings.Label;
        // Auto-start can be changed only when VelriLia.exe exists in the auto-start directory.
        AutoStartSwitch.IsToggled=WindowsOptions.AutoStart;AutoStartSwitch.IsEnabled=File.Exists(Path.Combine(AutoStartDirectory(),"VelriLia.exe"));
        MemoryLimitEntry.Text=WindowsOptions.MemoryLimitMb.ToString();
        // A limit of 0 gets its own summary text, and any other value is formatted into the S1789
        // text.
        MemoryLimitSummary.Text=WindowsOptions.MemoryLimitMb==0?L.Get("S1791"):L.F("S1789",WindowsOptions.MemoryLimitMb);
        GeneralSettingsStatus.Text=WindowsGeneralSettings.StartupError??"";
    }
    finally{_refreshingGeneralSettings=false;}
}
/// <summary>
/// Selection 1 and 2 map to fixed labels, and every other value gets the system label, which
/// differs on WinUI. The order matches the option list in OnThemeTapped.
/// </summary>
private void UpdateThemeValue()=>ThemeValueLabel.Text=ThemeService.Selection==1?L.Get("S1366"):ThemeService.Selection==2?L.Get("S1553"):DeviceInfo.Current.Platform==DevicePlatform.WinUI?L.Get("S0551"):L.Get("S0552");
private void OnTextureBackgroundToggled(object sender, ToggledEventArgs e) { if (!_refreshingGeneralSettings) DarkTextureBackground.SetEnabled(e.Value); }
private void OnThemeTapped(object sender,TappedEventArgs e)
{
    var desktop=DeviceInfo.Current.Platform==DevicePlatform.WinUI;
    // The option index equals ThemeService.Selection: 0 is the system entry, 1 the S1366 entry and
    // 2 the S1553 entry.
    ShowSettingsSelect(ThemeValueAnchor,
        [desktop ? L.Get("S0551") : L.Get("S0552"),L.Get("S1366"),L.Get("S1553")],
        [ThinIcon.Monitor, ThinIcon.Sun, ThinIcon.Moon],
        ThemeService.Selection,
        selection=>{ThemeService.Select(selection);UpdateThemeValue();});
}
private void OnDisplayFormatTapped(object sender, TappedEventArgs e)
 {
     // The selected index is compared with the DisplayFormatSettings.Current enum cast to int.
     // Picking the current format returns early, so no restart happens.
     ShowSettingsSelect(DisplayFormatValueAnchor,
        [L.Get("DisplayFormatMobile"), L.Get("DisplayFormatTablet")],
        [ThinIcon.Phone, ThinIcon.Tablet],
        (int)DisplayFormatSettings.Current,
        s =>
        {
            if (s == (int)DisplayFormatSettings.Current) return;
            DisplayFormatSettings.Select(s);
            DisplayFormatValueLabel.Text=DisplayFormatSettings.Label;
            ProfileStorage.Restart();
        });
 }
private void RefreshThemeColors(){UpdateThemeValue();SettingsSelectOverlay.IsVisible=false;UpdateFolderSelection();}
/// <summary>
/// Selected rows get the selection background with accent icons and labels. Unselected rows get a
/// transparent background, muted icons and normal text.
/// </summary>
private static void SetFolderColors(Grid row,bool selected){row.BackgroundColor=selected?ThemeService.SelectionBackground:Colors.Transparent;foreach(IView v in row.Children){if(v is ThinIconView i)i.IconColor=selected?ThemeService.Accent:ThemeService.Muted;if(v is Label l)l.TextColor=selected?ThemeService.Accent:ThemeService.Text;}}
private void RefreshLocalFolderColors()
{
    // A local folder row counts as selected only when both the local id matches and
    // _selectedFolderId is "local:" followed by that id.
    foreach (var stack in LocalFoldersList.Children.OfType<VerticalStackLayout>())
        if (stack.BindingContext is LocalMailFolder f)
            foreach (var row in stack.Children.OfType<Grid>())
                SetFolderColors(row,_selectedLocalFolderId == f.Id && $"local:{f.Id}" == _selectedFolderId);
}
private async void OnAutoStartToggled(object sender, ToggledEventArgs e)
{
    if (_refreshingGeneralSettings) return;
    // If the change fails, RefreshGeneralSettings resets the switch to the stored value under the
    // flag, then the status is shown and the error is logged.
    try { WindowsOptions.SetAutoStart(e.Value, AutoStartDirectory()); }
    catch (Exception ex) { RefreshGeneralSettings();GeneralSettingsStatus.Text=L.Get("S1796");await ErrorLogService.LogAsync(ex, "settings.autostart");}
}
private static string AutoStartDirectory()
    => WindowsOptions.InstallationDirectory() ?? AppContext.BaseDirectory;
private async void OnSaveMemoryLimit(object sender, EventArgs e)
{
    // && binds tighter than ||, so valid input is 0 or 256 to 16384 MB. For example, "128" is
    // rejected, "0" is saved without a prompt, and "512" asks for confirmation first.
    if (!int.TryParse(MemoryLimitEntry.Text, out int megabytes) || megabytes != 0 && megabytes is < 256 or > 16384)
        { GeneralSettingsStatus.Text=L.Get("S1792"); return; }
    if (megabytes > 0 && !await Views.AppDialogs.AlertAsync(this,L.Get("S1800"),L.Get("S1816"),L.Get("S1491"),L.Get("S0994"))) return;
    try { WindowsOptions.MemoryLimitMb=megabytes;MemoryLimitSummary.Text=megabytes==0?L.Get("S1791"):L.F("S1789",megabytes);GeneralSettingsStatus.Text=L.Get("S1810"); }
    catch (Exception ex) { GeneralSettingsStatus.Text=L.Get("S1798");await ErrorLogService.LogAsync(ex, "settings.memory");}
}
private async void OnUninstallClicked(object sender, EventArgs e)
{
    // Uninstall is refused while the update service reports Busy.
    if (AppUpdateService.Current.Busy)
        { await Views.AppDialogs.AlertAsync(this,L.Get("S1812"),L.Get("S1793"),"OK");return; }
    if (!await Views.AppDialogs.AlertAsync(this,L.Get("S1813"),L.Get("S1802"),L.Get("S1310"),L.Get("S0994")))return;
    try { WindowsGeneralSettings.OpenUninstaller(); }
    catch (Exception ex) { await Views.AppDialogs.AlertAsync(this,L.Get("S1812"),ex.Message,"OK");await ErrorLogService.LogAsync(ex,"settings.uninstall");}
}
private void InitializeHelp()
        {
            // Back returns to the recorded origin. "settings" and any other value fall through to
            // the More tab.
            HelpContent.BackRequested += () =>
            {
                var empty=new TappedEventArgs(null);
                switch(_helpOrigin)
                {
                    case "mail":OnMailTabTapped(this,empty);break;
                    case "calendar":OnCalendarTabTapped(this,empty);break;
                    case "documents":OnDocumentsTabTapped(this,empty);break;
                    case "assistant":OnAssistantTabTapped(this,empty);break;
                    case "home":ShowHome();break;default:OnMoreTabTapped(this,empty);break;
                }
            };
            // Removing the handler before adding it keeps repeated Loaded events from subscribing
            // ShowHelp twice to the static event.
            Loaded += (_,_) => { Views.BottomNavigationLayout.HelpRequested -= ShowHelp; Views.BottomNavigationLayout.HelpRequested += ShowHelp; };
            Unloaded += (_,_) => Views.BottomNavigationLayout.HelpRequested -= ShowHelp;
            // Section names with no matching case are ignored.
            HelpContent.NavigateRequested += section =>
            {
                var empty=new TappedEventArgs(null);
                switch(section)
                {
                    case "mail":OnMailTabTapped(this,empty);break;
                    case "calendar":OnCalendarTabTapped(this,empty);break;
                    case "settings":OnMoreTabTapped(this,empty);break;
                    case "documents":OnDocumentsTabTapped(this,empty);break;
                    case "assistant":OnAssistantTabTapped(this,empty);break;
                }
            };
        }
        private void ShowHelp()
        {
            // The origin is recorded only when help is not already visible, so opening help again
            // from inside help keeps the first origin.
            if (!HelpContent.IsVisible)
                _helpOrigin=HomeDashboard.IsVisible?"home":MorePanel.IsVisible?"settings":_isDocumentsOpen?"documents":_isAssistantOpen?"assistant":_isCalendarOpen?"calendar":"mail";
            HelpContent.Reset();LeaveAssistant();LeaveDocuments();CloseMessageDetail(true);CloseCalendarDetail(true);_isCalendarOpen=_isMoreOpen=false;
            MailPanel.IsVisible=CalendarPanel.IsVisible=MorePanel.IsVisible=CalendarEntryEditorPanel.IsVisible=CalendarMonthPickerPanel.IsVisible=SettingsSelectOverlay.IsVisible=false;
            HelpContent.IsVisible=true;
        }
        private void ApplyMailAccountVisibility()
        {
            // Does nothing unless the page is bound to an InboxViewModel.
            if (BindingContext is not InboxViewModel viewModel) return;
            // A null home scope uses the accounts whose checkbox is enabled. An empty string uses
            // every connected account. Any other value uses only that one email, even if its
            // account is unchecked.
            IEnumerable<string> enabled=_homeMailScope!=null
                ?_homeMailScope.Length!=0
                    ?new[] { _homeMailScope }
                    :_connectedAccounts.Select(x=>x.AccountEmail)
                :_connectedAccounts.Where(x=>x.IsEnabled).Select(x=>x.AccountEmail);
            viewModel.SetEnabledAccounts(enabled);
        }
}
