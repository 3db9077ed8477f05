/*
 * A modal page for deleting the signed-in cloud account, either for the picker's first option or,
 * at index 1, for the whole account. The constructor builds the layout and wires the picker to
 * ApplyScope, which switches the explanation text and shows the typed-confirmation field.
 * ChangeAsync validates the input, locks the page through _working, asks for confirmation, then
 * calls CloudAccountService and closes the modal on success. Both the back icon and the hardware
 * back button are blocked while a request runs.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class DeleteAccountPage : ContentPage
{
    private readonly Picker scope;
    private readonly Label explanation;
    private readonly Entry confirmation;
    private readonly Entry password;
    private readonly Label status;
    private readonly Button delete;
    private readonly Border back;
    private readonly ActivityIndicator spinner;
    /// <summary>
    /// True from the moment input passes validation until the finally block runs. It blocks
    /// re-entry into ChangeAsync and both back paths.
    /// </summary>
    private bool _working;

    public DeleteAccountPage()
    {
        Title = L.Get("S1564");
        Shell.SetNavBarIsVisible(this, false);
        DocumentUi.Surface(this);
        VerticalStackLayout page = new()
        {
            Padding = DocumentUi.PageHeaderPadding,
            Spacing = 16
        };
        Grid header = new()
        {
            ColumnDefinitions = new()
            {
                new(40), new(GridLength.Star)
            },
            ColumnSpacing = 6
        };
        back = DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () =>
        {
            if (!_working) await Navigation.PopModalAsync();
        });
        header.Add(back);
        header.Add(DocumentUi.PageTitle(L.Get("S1564")), 1, 0);
        page.Add(header);
        page.Add(DocumentUi.Text(CloudAccountService.Current.Email, 14, strong: true));
        scope = new Picker
        {
            Title = L.Get("S1676"),
            FontSize = 14
        };
        scope.Items.Add(L.Get("S1547"));
        scope.Items.Add(L.Get("S0077"));
        scope.SelectedIndex = 0;
        page.Add(DocumentUi.Card(scope, new Thickness(12, 2)));
        explanation = DocumentUi.Text("");
        page.Add(explanation);
        confirmation = new Entry
        {
            Placeholder = L.Get("S0188"),
            MaxLength = 7,
            IsVisible = false
        };
        // The selection is set to 0 before this handler is attached, so ApplyScope is called
        // directly afterwards to fill the explanation text and hide the confirmation entry at
        // startup.
        scope.SelectedIndexChanged += (_, _) => ApplyScope();
        ApplyScope();
        page.Add(DocumentUi.Text(L.Get("S0631"), 13, secondary: true));
        password = new Entry { IsPassword = true, Placeholder = L.Get("S1068"), MaxLength = 128 };
        page.Add(DocumentUi.Card(password, new Thickness(12, 2)));
        page.Add(confirmation);
        status = DocumentUi.Text("", 13, secondary: true);
        status.IsVisible = false;
        spinner = new ActivityIndicator { IsVisible = false };
        delete = null!;
        delete = DocumentUi.Button(L.Get("S1313"), ChangeAsync);
        delete.SetAppThemeColor(Button.TextColorProperty,
            Color.FromArgb("#B42332"), Color.FromArgb("#EF9292"));
        page.Add(status);
        page.Add(spinner);
        page.Add(delete);
        Content = new ScrollView { Content = page };
    }

    /// <summary>
    /// Clearing the confirmation text on every change means a phrase typed for the whole-account
    /// scope is never kept after switching away and back.
    /// </summary>
    private void ApplyScope()
    {
        bool wholeAccount = scope.SelectedIndex == 1;
        explanation.Text = wholeAccount ? L.Get("S0076") : L.Get("S0162");
        confirmation.IsVisible = wholeAccount;
        confirmation.Text = "";
    }

    /// <summary>
    /// Returning true consumes the hardware back press, so the page cannot be left while _working
    /// is set.
    /// </summary>
    protected override bool OnBackButtonPressed() => _working || base.OnBackButtonPressed();

    private async Task ChangeAsync()
    {
        if (_working) return;
        if (string.IsNullOrEmpty(password.Text))
        {
            status.Text = L.Get("S0207"); status.IsVisible = true; return;
        }
        bool wholeAccount = scope.SelectedIndex == 1;
        // The typed text must exactly match the localized string, with case counting. The entry's
        // MaxLength of 7 limits what can be typed.
        if (wholeAccount && confirmation.Text != L.Get("S1556"))
        {
            status.Text = L.Get("S0377"); status.IsVisible = true; return;
        }
        // The inputs are disabled before the first await, so a second tap or edit cannot happen
        // during the dialog or the request.
        _working = true; delete.IsEnabled = false; back.IsEnabled = false; password.IsEnabled = false;
        try
        {
            bool ok = await AppDialogs.AlertAsync(this, wholeAccount ? L.Get("S1573") : L.Get("S1585"),
                explanation.Text, L.Get("S1192"), L.Get("S0994")).ConfigureAwait(true);
            // Returning here still runs the finally block, which clears the password and unlocks
            // the page.
            if (!ok) return;
            spinner.IsVisible = true; spinner.IsRunning = true;
            // ConfigureAwait(true) keeps each continuation on the UI context, which the later
            // control updates need.
            await CloudAccountService.Current.DeleteAccountAsync(password.Text, wholeAccount, confirmation.Text ?? "")
                .ConfigureAwait(true);
            password.Text = "";
            await AppDialogs.AlertAsync(this, L.Get("S0486"), L.Get("S0414"), L.Get("S1226")).ConfigureAwait(true);
            await Navigation.PopModalAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Network failures and timeouts get a generic localized message. Any other exception
            // shows its own Message text.
            status.Text = ex is HttpRequestException or TaskCanceledException ? L.Get("S0787") : ex.Message;
            status.IsVisible = true;
        }
        finally
        {
            // The password is cleared on every exit path, including failures, so it is never left
            // in the field.
            password.Text = "";
            _working = false; delete.IsEnabled = true; back.IsEnabled = true; password.IsEnabled = true;
            spinner.IsVisible = false; spinner.IsRunning = false;
        }
    }
}
