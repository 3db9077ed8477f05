/*
 * A modal page for resetting a forgotten password. It collects an email and a new password entered
 * twice, and checks them locally. It then opens an EmailCodePage that performs the reset with
 * those values. When that page reports success, the passwords are cleared and a modal is popped.
 * Cancel pops the modal without doing anything else.
 */
using System.Net.Mail;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AccountRecoveryPage: ContentPage
{
    public AccountRecoveryPage(string address)
    {
        Title = L.Get("S0253");
        this.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#EFF8FD"), Color.FromArgb("#19242C"));
        var email = new Entry { Text = address, Placeholder = L.Get("S1235"), Keyboard = Keyboard.Email, TextColor = Colors.White };
        var password = new Entry { Placeholder = L.Get("S0892"), IsPassword = true, TextColor = Colors.White };
        var repeat = new Entry { Placeholder = L.Get("S1131"), IsPassword = true, TextColor = Colors.White };
        var status = DocumentUi.Text("", 14);
        var submit = new Button { Text = L.Get("S1310"), BackgroundColor = Color.FromArgb("#00CBE6"), TextColor = Colors.Black };
        var cancel = new Button { Text = L.Get("S0664"), BackgroundColor = Colors.Transparent, TextColor = Colors.White };
        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = DocumentUi.PageHeaderPadding,
            Spacing = 14,
            MaximumWidthRequest = 420,
            HorizontalOptions = LayoutOptions.Start,
            Children = { DocumentUi.PageTitle(L.Get("S0251")), DocumentUi.Text(L.Get("S1187"), 14), email, password, repeat, status, submit, cancel }
        }};
        // These theme colors override the fixed white text set in the initializers, so the light
        // theme gets dark text and the dark theme keeps white.
        foreach (var entry in new[] { email, password, repeat })
        {
            entry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
            entry.SetAppThemeColor(Entry.PlaceholderColorProperty, Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
        }
        cancel.SetAppThemeColor(Button.TextColorProperty, Colors.Black, Colors.White);
        submit.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00CBE6"));
        submit.SetAppThemeColor(Button.TextColorProperty, Colors.White, Colors.Black);
        submit.Clicked += async (_, _) =>
        {
            // The email must parse as a MailAddress, and the password must be 6 to 128 characters
            // long and match the repeat; a 5-character password or a mismatch only shows the S1292
            // message.
            if (!MailAddress.TryCreate(email.Text, out _) || password.Text is null || password.Text.Length is < 6 or > 128 || password.Text != repeat.Text)
                status.Text = L.Get("S1292");
            else try
            {
                // Disabling submit blocks a second reset flow while one is running; the finally
                // re-enables it even if navigation throws.
                submit.IsEnabled = false;
                // The lambda reads the entries only when EmailCodePage invokes it with its id and
                // code.
                var page = new EmailCodePage(email.Text!, "reset", (id, code) => CloudAccountService.Current.ResetPasswordAsync(email.Text!, password.Text!, id, code));
                await Navigation.PushModalAsync(page);
                // Only a true completion clears both passwords and pops the top modal; otherwise
                // the entered values stay for another attempt.
                if (await page.Completion)
                {
                    password.Text = "";
                    repeat.Text = "";
                    await Navigation.PopModalAsync();
                }
            }
            finally { submit.IsEnabled = true; }
        };
        cancel.Clicked += async (_, _) => await Navigation.PopModalAsync();
    }
}
