/*
 * Builds the calendar sync settings screen: Refresh loads the calendar accounts and the stored
 * sync options, then rebuilds Body with a card of four toggle rows, an info button, a sync button
 * and a failure-report button. Each row's callback saves one option through the base Run helper,
 * then re-reads the stored options and returns that value, so the switch shows what was actually
 * saved. A once-per-second dispatcher timer keeps the sync and report buttons in step with the
 * calendar service while the sync button is loaded.
 */
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>Settings for bidirectional calendar synchronization.</summary>
public sealed class CalendarSyncSettingsPage : CalendarConnectionPage
{
    private readonly CalendarService calendar = ProductSession.Current.CalendarService;
    /// <summary>
    /// Shared by every row ToggleRow builds, so while one row's change is awaited, taps on all rows
    /// are ignored. It is cleared in finally, so a thrown change does not lock the rows.
    /// </summary>
    private bool _changing;

    public CalendarSyncSettingsPage(CalendarService calendarService) : base(L.Get("S1394")) => calendar = calendarService;

    private View ToggleRow(string title, bool value, Func<bool, Task<bool>> change)
    {
        // The switch is InputTransparent and only displays the result; taps go to the overlaid
        // button.
        var toggle = new Switch
        {
            IsToggled = value,
            OnColor = ThemeService.Accent,
            WidthRequest = 44,
            MinimumWidthRequest = 0,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        // The label column stretches, and the second column is fixed at 44, matching the switch's
        // WidthRequest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(44)),
            },
            ColumnSpacing = 12,
            MinimumHeightRequest = 44,
        };
        var label = DocumentUi.Text(title, 14);
        label.VerticalOptions = LayoutOptions.Center;
        label.InputTransparent = true;
        grid.Add(label);
        grid.Add(toggle, 1, 0);
        SemanticProperties.SetDescription(toggle, title);

        // This empty transparent button spans both columns, so a tap anywhere on the row toggles
        // it. It gets the same semantic description as the switch, so screen readers announce the
        // title.
        var button = new Button { Text = "", BackgroundColor = Colors.Transparent, BorderWidth = 0, Padding = 0,
            HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
        SemanticProperties.SetDescription(button, title);
        button.Clicked += async (_, _) =>
        {
            if (_changing) return;
            _changing = true;
            try
            {
                // The switch takes the value the callback returns, not the one requested. For
                // example, if the user cancels a dialog while enabling, the callback returns the
                // stored false and the switch stays off.
                toggle.IsToggled = await change(!toggle.IsToggled);
            }
            catch (Exception exception)
            {
                // On failure the switch keeps its previous state, and the exception is logged
                // under the tag "calendar-sync-setting".
                Status.Text = L.Get("S0820");
                await ErrorLogService.LogAsync(exception, "calendar-sync-setting");
            }
            finally
            {
                _changing = false;
            }
        };
        grid.Add(button);
        Grid.SetColumnSpan(button, 2);
        ClickableHover.SetIsEnabled(button, true);
        return grid;
    }

    protected override void OnActivated() => _ = Refresh();

    private Task Refresh()
        => Run(async (_, current) =>
        {
            var accounts = await CalendarAccounts.ListAsync();
            var options = await calendar.GetSyncOptionsAsync();
            // When current() reports false after the awaits, this load stops before clearing Body,
            // so it does not overwrite the page.
            if (!current()) return;
            Body.Clear();
            Body.Spacing = 12;
            var syncButton = DocumentUi.Button(L.Get("S1401"), async () =>
            {
                // Once synchronization finishes, the whole page is rebuilt to show the new state.
                await Run(async (ct, valid) => await calendar.SynchronizeAsync(ct), false);
                await Refresh();
            }, true);
            var reportButton = DocumentUi.Button(L.Get("S1016"), (Action)(async () =>
            {
                // The alert appears only when a failure is recorded and the report prompt returns
                // false.
                if (calendar.LastSyncFailure is { } failure && !await ErrorReportPrompt.RequestCalendarReportAsync(failure))
                    await AppDialogs.AlertAsync(DialogOwner, L.Get("S1026"), L.Get("S1018"), L.Get("S1226"));
            }));
            void RefreshSyncButton()
            {
                syncButton.IsEnabled = !calendar.IsSynchronizing;
                syncButton.Text = calendar.IsSynchronizing ? L.Get("S1398") : L.Get("S1401");
                reportButton.IsVisible = calendar.LastSyncFailure is not null;
                reportButton.IsEnabled = !calendar.IsSynchronizing;
            }
            // Each Refresh creates a timer for its new sync button. The timer starts on Loaded and
            // stops on Unloaded, so it polls only while that button is in the visual tree.
            var timer = Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += (_, _) => RefreshSyncButton();
            syncButton.Loaded += (_, _) => { RefreshSyncButton(); timer.Start(); };
            syncButton.Unloaded += (_, _) => timer.Stop();
            // Sets the initial state at once rather than waiting for Loaded or the first tick.
            RefreshSyncButton();
            var rows = new VerticalStackLayout { Spacing = 0 };
            rows.Add(
                ToggleRow(L.Get("S1219"), options.Receive, async enabled =>
                {
                    await Run(async (_, valid) =>
                    {
                        options.Receive = enabled;
                        await calendar.SaveSyncOptionsAsync(options);
                    }, false);
                    return (await calendar.GetSyncOptionsAsync()).Receive;
                }));
            rows.Add(ConnectionUi.Divider());
            rows.Add(ToggleRow(L.Get("S0479"), options.Write, async enabled =>
                {
                    await Run(async (_, valid) =>
                    {
                        if (enabled)
                        {
                            // Enabling Write first asks for a choice. Cancelling, or a check that
                            // fails while the sheet is open, returns before options.Write changes.
                            // The cutoff argument is true only for the first non-cancel choice.
                            var choice = await AppDialogs.ActionSheetAsync(
                                DialogOwner, L.Get("S0319"), L.Get("S0994"), null,
                                L.Get("S0318"), L.Get("S0719"));
                            if (!valid() || choice == L.Get("S0994")) return;
                            await calendar.SetSyncUploadCutoffAsync(choice == L.Get("S0318"));
                        }
                        options.Write = enabled;
                        await calendar.SaveSyncOptionsAsync(options);
                    }, false);
                    return (await calendar.GetSyncOptionsAsync()).Write;
                }));
            rows.Add(ConnectionUi.Divider());
            rows.Add(ToggleRow(L.Get("S1403"), options.Deletions, async enabled =>
                {
                    await Run(async (_, valid) =>
                    {
                        if (enabled)
                        {
                            // Only enabling needs confirmation; disabling saves straight away.
                            bool confirmed = await AppDialogs.AlertAsync(
                                DialogOwner, L.Get("S1404"), L.Get("S1570"), L.Get("S0221"), L.Get("S0994"));
                            if (!confirmed || !valid()) return;
                        }
                        options.Deletions = enabled;
                        await calendar.SaveSyncOptionsAsync(options);
                    }, false);
                    return (await calendar.GetSyncOptionsAsync()).Deletions;
                }));
            rows.Add(ConnectionUi.Divider());
            rows.Add(ToggleRow(L.Get("S0117"), options.Automatic, async enabled =>
                {
                    await Run(async (_, valid) =>
                    {
                        options.Automatic = enabled;
                        await calendar.SaveSyncOptionsAsync(options);
                    }, false);
                    return (await calendar.GetSyncOptionsAsync()).Automatic;
                }));
            Body.Add(DocumentUi.Card(rows, new Thickness(14, 4)));
            // The hint text is added only when there are no calendar accounts.
            if (accounts.Count == 0)
                Body.Add(DocumentUi.Text(L.Get("S0868"), 12, secondary: true));
            Body.Add(DocumentUi.Button(L.Get("S0560"), () => AppDialogs.AlertAsync(
                DialogOwner, L.Get("S1394"), L.Get("S0702"), L.Get("S1226"))));
            Body.Add(syncButton);
            Body.Add(reportButton);
        }, false);
}
