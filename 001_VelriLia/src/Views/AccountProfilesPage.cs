/*
 * Lists the local profiles from ProfileStorage as buttons, marking the active one. Tapping the
 * active profile opens the cloud account page. Tapping another asks for confirmation, selects it
 * and restarts. A further button logs out when signed in and then opens the account page. If that
 * fails, an alert is shown and the page stays.
 */
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>Listet lokale Profile und einen Import/Logout-Pfad.</summary>
public sealed class AccountProfilesPage : ContentPage
{
    public AccountProfilesPage()
    {
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        var stack = new VerticalStackLayout { Padding = DocumentUi.PageHeaderPadding, Spacing = 12 };
        stack.Add(DocumentUi.PageTitle(L.Get("S0132")));
        foreach (var profile in ProfileStorage.List())
        {
            // The active profile is marked by appending the S0005 text to its email.
            var button = DocumentUi.Button(profile.Email + (profile.Id == ProfileStorage.Id ? L.Get("S0005") : ""), async () =>
            {
                if (profile.Id == ProfileStorage.Id)
                {
                    await Navigation.PushModalAsync(new CloudAccountPage(false, null));
                    return;
                }
                // Declining the dialog leaves the current profile selected and skips the restart.
                if (!await AppDialogs.AlertAsync(this, L.Get("S1080"), L.Get("S1271"), L.Get("S1078"), L.Get("S0994"))) return;
                ProfileStorage.Select(profile.Id);
                ProfileStorage.Restart();
            });
            stack.Add(button);
        }
        stack.Add(DocumentUi.Button(L.Get("S0249"), async () =>
        {
            try
            {
                // Logout runs only when signed in. An exception from the logout or from opening
                // the page falls through to the alert.
                if (CloudAccountService.Current.IsSignedIn) await CloudAccountService.Current.LogoutAsync();
                await Navigation.PushModalAsync(new CloudAccountPage(false, null));
            }
            catch (Exception)
            {
                await AppDialogs.AlertAsync(this, L.Get("S0777"), L.Get("S1293"), L.Get("S1226"));
            }
        }));
        stack.Add(DocumentUi.Button(L.Get("S0664"), async () => await Navigation.PopModalAsync()));
        Content = new ScrollView { Content = stack };
    }
}
