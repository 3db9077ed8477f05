/*
 * Builds and runs the settings area of the main page. InitializeSettingsDirectory moves existing
 * panels into row 1 of MorePanel, then gathers every row-1 view into one clipped body grid. It
 * also wires the headers, the account row template, the legal links and the section events, and
 * ends on the directory. ApplySettingsTabletLayout arranges that body grid either as one cell or
 * as a directory column, a divider and a content column. ShowSettingsDirectory and
 * OpenEmbeddedSettingsAsync both hide every section panel and set _settingsSection, the title and
 * the directory selection. The embedded path also puts a page's content into _embeddedSettingsHost
 * and activates the page, and CloseEmbeddedSettings deactivates it.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Shapes;
using VelriLia.Behaviors;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Must run before ApplySettingsTabletLayout has any effect, because that method returns early
    /// while _settingsBodyHost is still null.
    /// </summary>
    private void InitializeSettingsDirectory()
    {
        // If the Toggled handler is attached, it sees e.Value equal to the stored setting and
        // returns, so setting the initial state here shows no confirmation dialog.
        ExternalMailImagesSwitch.IsToggled = MailContentSettings.LoadExternalImages;
        MailAntivirusValue.Text = MailAntivirusSettings.Label;
        _settingsTitle.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        // Each panel is removed from its current layout first because a view can have only one
        // parent, and its first child is hidden so the panel shows nothing until a section reveals
        // it.
        foreach (var embedded in new[] { AccountsPanel, MailRulesPanel })
        {
            if (embedded.Parent is Layout parent)
            {
                parent.Remove(embedded);
            }

            if (embedded.Children.FirstOrDefault() is View content)
            {
                content.IsVisible = false;
            }

            // Row 1 is only a staging spot: the loop further down moves every row-1 view of
            // MorePanel into _settingsBodyHost.
            MorePanel.Add(embedded, 0, 1);
        }
        MorePanel.Add(_cloudConnections, 0, 1);
        _cloudConnections.IsVisible = false;
        // The accounts button goes in at index 0 and the mail rules button later at index 1, so
        // both come before the group's existing children in that order.
        MailListSettingsGroup.Insert(0, ConnectionUi.SettingsButton(L.Get("S1177"), () => OnAccountsButtonTapped(this, new TappedEventArgs(null))));
        CalendarConnectionsSettingsButton.Content = ConnectionUi.SettingsButton(L.Get("S1175"), () => OpenCalendarConnections(true));
        CalendarSyncSettingsButton.Content = ConnectionUi.SettingsButton(L.Get("S1394"), () => OpenCalendarSyncSettings());
        // The account is not known when the template factory runs, so the row is built on
        // BindingContextChanged. A context that is not a MailProviderSettings, including null,
        // leaves the host empty, and each new context replaces the previous row with a new
        // checkbox.
        BindableLayout.SetItemTemplate(AccountsList, new DataTemplate(() =>
        {
            ContentView host = new();
            host.BindingContextChanged += (_, _) =>
            {
                if (host.BindingContext is not MailProviderSettings account)
                {
                    return;
                }

                CheckBox visible = new CheckBox
                {
                    IsChecked = account.IsEnabled,
                };
                // The account is the checkbox's BindingContext, which makes it reachable from the
                // sender in OnAccountVisibilityChanged.
                visible.BindingContext = account;
                visible.WidthRequest = 34;
                visible.HeightRequest = 34;
                visible.Color = ThemeService.Accent;
                visible.CheckedChanged += OnAccountVisibilityChanged;
                host.Content = ConnectionUi.AccountRow(
                    account.AccountEmail,
                    "",
                    account.Letter,
                    account.ProviderColor,
                    () => OnAccountSettingsTapped(host, new TappedEventArgs(account)),
                    null,
                    () => OnDeleteAccountTapped(host, new TappedEventArgs(account)),
                    visible);
            };
            return host;
        }));
        MailListSettingsGroup.Insert(1, DocumentUi.Button(L.Get("S1061"), () => OnMailRulesClicked(this, EventArgs.Empty)));
        LegalDocumentsSettingsHost.Content = BuildLegalDocuments();
        // The mail diagnostics group is detached from its current parent before it is added under
        // the general diagnostics group, since it cannot have two parents.
        if (MailDiagnosticsSettingsGroup.Parent is Layout mailDiagnosticsParent)
        {
            mailDiagnosticsParent.Remove(MailDiagnosticsSettingsGroup);
        }
        DiagnosticsSettingsGroup.Add(MailDiagnosticsSettingsGroup);

        // The Auto column holds the back button, hidden until a section opens. The star column
        // holds the title, limited to one line with tail truncation.
        Grid settingsHeaderGrid = new()
        {
            Padding = DocumentUi.PageHeaderPadding,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 0
        };
        _settingsBack = DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), () => HandleSettingsBack());
        _settingsBack.Margin = new Thickness(0, 0, 8, 0);
        _settingsBack.IsVisible = false;
        settingsHeaderGrid.Add(_settingsBack);
        settingsHeaderGrid.Add(_settingsTitle, 1, 0);
        SettingsHeaderHost.Content = settingsHeaderGrid;
        _settingsTitle.MaxLines = 1;
        _settingsTitle.LineBreakMode = LineBreakMode.TailTruncation;
        _settingsTabletTitle.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        _settingsTabletTitle.MaxLines = 1;
        _settingsTabletTitle.LineBreakMode = LineBreakMode.TailTruncation;
        // The tablet header holds only the title, with no back button.
        Grid tabletHeaderGrid = new()
        {
            Padding = DocumentUi.PageHeaderPadding
        };
        tabletHeaderGrid.Add(_settingsTabletTitle);
        _settingsTabletHeaderHost.Content = tabletHeaderGrid;
        _settingsBodyHost = new Grid
        {
            IsClippedToBounds = true
        };
        _settingsSplitDivider.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D2DFE8"), Color.FromArgb("#354B59"));

        // ToArray takes a snapshot because views are removed from MorePanel.Children inside the
        // loop. Each view is reset to row 0, column 0, so they share one cell until
        // ApplySettingsTabletLayout places them.
        foreach (var contentView in MorePanel.Children.OfType<View>().Where(view => Grid.GetRow(view) == 1).ToArray())
        {
            MorePanel.Remove(contentView);
            contentView.SetValue(Grid.RowProperty, 0);
            contentView.SetValue(Grid.ColumnProperty, 0);
            _settingsBodyHost.Add(contentView);
        }

        // These three are added after the moved views, so in the single-cell layout they draw
        // above them. On tablet, ApplySettingsTabletLayout gives them their own cells.
        _settingsBodyHost.Add(_embeddedSettingsHost);
        _settingsBodyHost.Add(_settingsTabletHeaderHost);
        _settingsBodyHost.Add(_settingsSplitDivider);
        MorePanel.Add(_settingsBodyHost, 0, 1);
        // Only hiding MorePanel matters: it closes any embedded page so DeactivateEmbedded runs
        // when the settings area is left. Showing MorePanel does nothing here.
        MorePanel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(IsVisible) && !MorePanel.IsVisible)
            {
                CloseEmbeddedSettings();
            }
        };
        // All section requests go through OpenSettingsSectionAsync, and the documents content asks
        // for the "clouds" id. The returned tasks are not awaited by these handlers.
        SettingsDirectory.SectionRequested += id => OpenSettingsSectionAsync(id);
        DocumentsSettingsContent.CloudSettingsRequested += () => OpenSettingsSectionAsync("clouds");
        DocumentsSettingsContent.CloudConnectionsRequested += () => OpenCloudConnectionsAsync();
        DocumentLibrary.CloudConnectionsRequested += () => OpenCloudConnectionsAsync();
        ShowSettingsDirectory();
    }

    /// <summary>
    /// Builds one card of seven rows, each with an icon, a title of at most two lines and a
    /// chevron. The index &gt; 0 check puts dividers only between rows, so seven rows get six
    /// dividers.
    /// </summary>
    private View BuildLegalDocuments()
    {
        var content = new VerticalStackLayout { Spacing = 0 };
        var links = new (string Title, string Url, ThinIcon Icon)[]
        {
            (L.Get("S1221"), "https://app.example/legal/terms", ThinIcon.LegalTerms),
            (L.Get("LegalPrivacyPolicy"), "https://app.example/legal/privacy", ThinIcon.LegalPrivacy),
            (L.Get("S1469"), "https://app.example/legal/consent", ThinIcon.LegalConsent),
            (L.Get("LegalDataMap"), "https://app.example/legal/data-processing-details", ThinIcon.LegalDataMap),
            (L.Get("S1564"), "https://app.example/legal/account-deletion.html", ThinIcon.LegalAccountDeletion),
            (L.Get("LegalOperatorContacts"), "https://app.example/legal/contacts", ThinIcon.LegalOperator),
            (L.Get("DataGuideTitle"), "https://app.example/guide/data-and-privacy", ThinIcon.LegalDataGuide)
        };
        for (var index = 0; index < links.Length; index++)
        {
            if (index > 0)
            {
                var divider = new BoxView
                {
                    HeightRequest = 1,
                    Margin = new Thickness(14, 0)
                };
                divider.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#D2DFE8"), Color.FromArgb("#354B59"));
                content.Add(divider);
            }
            // link is declared inside the loop body, so each tap lambda captures its own copy and
            // opens its own URL.
            var link = links[index];
            var card = new Grid
            {
                Padding = new Thickness(14, 0),
                MinimumHeightRequest = 48,
                ColumnDefinitions = { new ColumnDefinition(new GridLength(22)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(new GridLength(32)) },
                ColumnSpacing = 10
            };
            var icon = new ThinIconView
            {
                Icon = link.Icon,
                WidthRequest = 20,
                HeightRequest = 20,
                VerticalOptions = LayoutOptions.Center
            };
            icon.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
            card.Add(icon);
            var label = DocumentUi.Text(link.Title);
            label.MaxLines = 2;
            label.LineBreakMode = LineBreakMode.TailTruncation;
            card.Add(label, 1, 0);
            var chevron = new ThinIconView
            {
                Icon = ThinIcon.ChevronRight,
                WidthRequest = 18,
                HeightRequest = 18,
                VerticalOptions = LayoutOptions.Center
            };
            chevron.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
            card.Add(chevron, 2, 0);
            content.Add(card);
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) => await OpenPublicDocumentAsync(link.Url);
            card.GestureRecognizers.Add(tap);
            ClickableHover.SetIsEnabled(card, true);
            SemanticProperties.SetDescription(card, link.Title);
        }
        return DocumentUi.Card(content);
    }
    /// <summary>
    /// A failed browser launch is logged under "legal.public.open" and shown as an alert, so the
    /// exception does not leave this method through the tap handler.
    /// </summary>
    private async Task OpenPublicDocumentAsync(string url)
    {
        try
        {
            await Browser.Default.OpenAsync(url, BrowserLaunchMode.SystemPreferred);
        }
        catch (Exception ex)
        {
            await ErrorLogService.LogAsync(ex, "legal.public.open", null, false);
            await AppDialogs.AlertAsync(
                this,
                L.Get("S0893"),
                L.Get("S0759"),
                L.Get("S0463"));
        }
    }
    /// <summary>
    /// The row and column definitions are cleared and rebuilt on each call, so calling again with
    /// the same flag gives the same layout. On tablet the columns are 300, 1 and star, and the rows
    /// are Auto and star. In the phone layout every view shares cell 0,0, and visibility alone
    /// decides what shows.
    /// </summary>
    private void ApplySettingsTabletLayout(bool tablet)
    {
        if (_settingsBodyHost is null) return;
        _settingsBodyHost.ColumnDefinitions.Clear();
        _settingsBodyHost.RowDefinitions.Clear();
        if (tablet)
        {
            _settingsBodyHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(300)));
            _settingsBodyHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)));
            _settingsBodyHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _settingsBodyHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            _settingsBodyHost.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        }
        else
        {
            _settingsBodyHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            _settingsBodyHost.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        }

        // On tablet, SettingsDirectory gets row 0, span 2, column 0. _settingsTabletHeaderHost
        // gets row 0, span 1, column 2. Every other view, such as AccountsPanel, gets row 1, span
        // 1, column 2. The divider also gets column 0 here, which the next step changes.
        foreach (var contentView in _settingsBodyHost.Children.OfType<View>())
        {
            var row = tablet && contentView != SettingsDirectory && contentView != _settingsSplitDivider
                      && contentView != _settingsTabletHeaderHost
                ? 1 : 0;
            contentView.SetValue(Grid.RowProperty, row);
            contentView.SetValue(Grid.RowSpanProperty, tablet && (contentView == SettingsDirectory || contentView == _settingsSplitDivider) ? 2 : 1);
            contentView.SetValue(Grid.ColumnProperty, tablet && contentView != SettingsDirectory && contentView != _settingsSplitDivider ? 2 : 0);
        }

        // Moves the divider into the 1-unit column. In the phone layout the divider is hidden by
        // the next line, so its column there has no visible effect.
        Grid.SetColumn(_settingsSplitDivider, 1);
        _settingsSplitDivider.IsVisible = tablet;
        // The header is hidden only while the calendar connections host exists and is visible. A
        // null host counts as not visible, so the header is shown.
        SetSettingsHeaderVisible(_calendarConnectionsHost?.IsVisible != true);
        // On tablet with a section open, the directory stays visible beside the content and the
        // back button is hidden.
        if (tablet && _settingsSection is not null)
        {
            SettingsDirectory.IsVisible = true;
            _settingsBack.IsVisible = false;
        }
    }

    /// <summary>
    /// At most one header shows, chosen by UsesTabletSettingsLayout, and passing false hides both.
    /// </summary>
    private void SetSettingsHeaderVisible(bool visible)
    {
        SettingsHeaderHost.IsVisible = visible && !UsesTabletSettingsLayout;
        _settingsTabletHeaderHost.IsVisible = visible && UsesTabletSettingsLayout;
    }

    /// <summary>
    /// Both titles are always set together, so switching layouts keeps the current title.
    /// </summary>
    private void SetSettingsTitle(string title)
    {
        _settingsTitle.Text = title;
        _settingsTabletTitle.Text = title;
    }

    /// <summary>
    /// _updatingExternalMailImages stops the Toggled event raised by the revert below from being
    /// handled again, and the equality check skips changes that match the stored value. Turning
    /// images on needs confirmation, while turning them off is saved directly. For example, if the
    /// user turns the switch on and cancels, the switch goes back to false, that event returns
    /// early, and the stored value stays false.
    /// </summary>
    private async void OnExternalMailImagesToggled(object sender, ToggledEventArgs e)
    {
        if (_updatingExternalMailImages || e.Value == MailContentSettings.LoadExternalImages)
        {
            return;
        }

        if (e.Value)
        {
            var enable = await AppDialogs.AlertAsync(
                this,
                L.Get("PrivacyEnableTitle"),
                L.Get("PrivacyEnableImages"),
                L.Get("PrivacyEnableConfirm"),
                L.Get("S0994"));
            if (!enable)
            {
                _updatingExternalMailImages = true;
                ExternalMailImagesSwitch.IsToggled = false;
                _updatingExternalMailImages = false;
                return;
            }
        }

        MailContentSettings.LoadExternalImages = e.Value;
    }

    /// <summary>
    /// Returns to the bare directory. It closes any embedded page, resets and hides calendar
    /// connections, hides every panel and content group, and clears the selection and
    /// _settingsSection.
    /// </summary>
    private void ShowSettingsDirectory()
    {
        CloseEmbeddedSettings();
        _calendarConnectionsHost?.Reset();
        if (_calendarConnectionsHost is not null)
        {
            _calendarConnectionsHost.IsVisible = false;
        }

        SetSettingsHeaderVisible(true);
        AccountsPanel.IsVisible = FolderMenuPanel.IsVisible = MailRulesPanel.IsVisible = _cloudConnections.IsVisible = false;
        _settingsSection = null;
        SettingsDirectory.Select(null);
        SettingsSelectOverlay.IsVisible = false;
        SetSettingsTitle(L.Get("S0696"));
        _settingsBack.IsVisible = false;
        SettingsDirectory.IsVisible = true;
        GeneralSettingsContent.IsVisible = MailSettingsContent.IsVisible = CalendarSettingsContent.IsVisible = DocumentsSettingsContent.IsVisible = false;
    }

    /// <summary>
    /// With no page open, the null-conditional call is skipped and the host is just cleared and
    /// hidden.
    /// </summary>
    private void CloseEmbeddedSettings()
    {
        _embeddedSettingsPage?.DeactivateEmbedded();
        _embeddedSettingsPage = null;
        _embeddedSettingsHost.Content = null;
        _embeddedSettingsHost.IsVisible = false;
    }

    /// <summary>
    /// The previous embedded page is closed first, so only one is active at a time. The callback
    /// given to TakeContent returns to the directory and then opens "general", and the page decides
    /// when to call it. Activation is awaited only after the host holds the content and is visible.
    /// </summary>
    private async Task OpenEmbeddedSettingsAsync(string id, string title, EmbeddedSettingsPage page)
    {
        CloseEmbeddedSettings();
        AccountsPanel.IsVisible = FolderMenuPanel.IsVisible = MailRulesPanel.IsVisible = _cloudConnections.IsVisible = false;
        GeneralSettingsContent.IsVisible = MailSettingsContent.IsVisible = CalendarSettingsContent.IsVisible = DocumentsSettingsContent.IsVisible = false;
        _settingsSection = id;
        SettingsDirectory.Select(id);
        SettingsSelectOverlay.IsVisible = false;
        SetSettingsTitle(title);
        _settingsBack.IsVisible = false;
        SettingsDirectory.IsVisible = true;

        _embeddedSettingsPage = page;
        _embeddedSettingsHost.Content = page.TakeContent(Navigation, this, async () =>
        {
            ShowSettingsDirectory();
            await OpenSettingsSectionAsync("general");
        });
        _embeddedSettingsHost.IsVisible = true;
        await page.ActivateEmbeddedAsync();
    }
}
