/*
 * A settings page for the app PIN lock: a master switch, two option switches, a current-PIN field
 * and a pair of new-PIN fields. All of its state is held in constructor locals shared by closures.
 * The busy flag mutes the field handlers while a save is awaited, and UpdateState shows the option
 * and new-PIN sections only while the master switch is on. The Save action works out the new PIN,
 * checks it against the repeat, hands everything to AppPin.ConfigureAsync, notifies AppLock, and
 * then clears the fields. If the save fails, only the current PIN is cleared and a message is
 * shown.
 */
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class SecuritySettingsPage : EmbeddedSettingsPage
{
    public SecuritySettingsPage()
    {
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        var enabled = new Switch { IsToggled = AppPin.Enabled };
        var startup = new Switch { IsToggled = AppPin.StartupOption };
        var background = new Switch { IsToggled = AppPin.BackgroundOption };
        var current = new PinCodeInput(L.Get("S1537"));
        var next = new PinCodeInput(L.Get("S0890"));
        var repeat = new PinCodeInput(L.Get("S1126"));
        var validation = DocumentUi.Text("", 12);
        validation.IsVisible = false;
        var busy = false;
        // The checks run in order and the first match wins. Both new fields empty gives no
        // message. Otherwise, if the edited field fails AppPin.Valid, it shows the invalid text.
        // If Next was edited and Repeat is still empty, it shows a prompt and returns ready. If
        // either field is invalid, it shows the other text. When both pass and differ, for example
        // 123456 and 123455, it reports the mismatch.
        bool Validate(PinCodeInput edited)
        {
            if (busy) return false;
            string message; bool ready;
            if (next.Text.Length == 0 && repeat.Text.Length == 0) { message = ""; ready = false; }
            else if (!AppPin.Valid(edited.Text)) { message = L.Get("S0191"); ready = false; }
            else if (ReferenceEquals(edited, next) && repeat.Text.Length == 0) { message = L.Get("S1127"); ready = true; }
            else if (!AppPin.Valid(next.Text) || !AppPin.Valid(repeat.Text)) { message = L.Get("S0481"); ready = false; }
            else { ready = next.Text == repeat.Text; message = ready ? L.Get("S0059") : L.Get("S0058"); }
            validation.Text = message;
            validation.IsVisible = message.Length > 0;
            return ready;
        }
        // Once the current PIN passes AppPin.Valid, focus is released so the user need not dismiss
        // the field by hand.
        current.ValueChanged += (_, _) => { if (!busy && AppPin.Valid(current.Text)) current.ReleaseFocus(); };
        var status = DocumentUi.Text("", 13);
        var body = new VerticalStackLayout { Padding = new Thickness(18, 8, 18, 24), Spacing = 14 };
        var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnDefinitions = { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) } };
        RegisterHeader(header);
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), CloseSettingsAsync));
        header.Add(DocumentUi.PageTitle(L.Get("S0149")), 1, 0);
        body.Add(Row(L.Get("S0494"), L.Get("S0936"), enabled));
        var options = new VerticalStackLayout { Spacing = 12 };
        options.Add(Row(L.Get("S0483"), L.Get("S1263"), startup));
        options.Add(Row(L.Get("S0151"), L.Get("S1265"), background));
        body.Add(options);
        var currentCard = current;
        body.Add(currentCard);
        var newPinFields = new VerticalStackLayout { Spacing = 12 };
        newPinFields.Add(next);
        newPinFields.Add(repeat);
        newPinFields.Add(validation);
        // This hint is chosen once, when the page is built, from whether a PIN was already
        // enabled.
        newPinFields.Add(DocumentUi.Text(AppPin.Enabled ? L.Get("S1678") : L.Get("S1267"), 12));
        body.Add(newPinFields);
        void UpdateState()
        {
            options.IsVisible = newPinFields.IsVisible = enabled.IsToggled;
            // The current-PIN field follows the stored AppPin.Enabled, not the switch, so it stays
            // visible while the user turns an existing lock off.
            currentCard.IsVisible = AppPin.Enabled;
        }
        enabled.Toggled += (_, _) => UpdateState();
        UpdateState();
        body.Add(DocumentUi.Text(L.Get("S0057"), 12));
        body.Add(status);
        body.Add(DocumentUi.Button(L.Get("S1491"), async () =>
        {
            if (busy) return;
            busy = true;
            // Disabling the whole body blocks further taps and edits while ConfigureAsync is
            // awaited; the finally block re-enables it.
            body.IsEnabled = false;
            try
            {
                // newPin is null when the lock is switched off, or when a PIN already exists and
                // Next is left empty, meaning keep the current PIN. In that second case the check
                // below compares an empty string with Repeat, so Repeat must be empty too.
                var newPin = enabled.IsToggled && !(AppPin.Enabled && string.IsNullOrEmpty(next.Text))
                    ? next.Text ?? "" : null;
                // Throwing InvalidOperationException sends the mismatch to the catch block, which
                // shows that exception's message, not the generic error.
                if (enabled.IsToggled && (newPin ?? "") != (repeat.Text ?? ""))
                    throw new InvalidOperationException(L.Get("S0058"));
                await AppPin.ConfigureAsync(current.Text ?? "", newPin, enabled.IsToggled,
                    startup.IsToggled, background.IsToggled);
                // AppLock is told only after ConfigureAsync completes without throwing.
                AppLock.SettingsChanged();
                next.Text = repeat.Text = current.Text = "";
                validation.IsVisible = false;
                UpdateState();
                status.Text = L.Get("S0711");
            }
            catch (Exception error)
            {
                // A failed save clears only the current PIN and leaves the new-PIN fields for
                // correction. Messages from InvalidOperationException are shown as they are; any
                // other exception shows a generic text.
                current.Text = "";
                status.Text = error is InvalidOperationException ? error.Message : L.Get("S0817");
            }
            finally { busy = false; body.IsEnabled = true; }
        }, true));
        // While typing, any old message is hidden; at six characters the field is checked and
        // loses focus. EditingEnded below validates shorter entries too.
        next.ValueChanged += (_, _) => { if (!busy) { validation.IsVisible = false; if (next.Text.Length == 6) { Validate(next); next.ReleaseFocus(); } } };
        repeat.ValueChanged += (_, _) => { if (!busy) { validation.IsVisible = false; if (repeat.Text.Length == 6) { Validate(repeat); repeat.ReleaseFocus(); } } };
        next.EditingEnded += (_, _) => Validate(next);
        repeat.EditingEnded += (_, _) => Validate(repeat);
        var page = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) }
        };
        page.Add(header);
        page.Add(new ScrollView { Content = body }, 0, 1);
        Content = page;
    }

    /// <summary>
    /// Builds a card with the title and description stacked in a star column and the switch in an
    /// auto column. The 44 width with no minimum keeps the switch compact, leaving the rest of the
    /// row to the text.
    /// </summary>
    private static Border Row(string title, string description, Switch toggle)
    {
        var copy = new VerticalStackLayout { Spacing = 5 };
        copy.Add(DocumentUi.Text(title, 14, false, false));
        copy.Add(DocumentUi.Text(description, 12));
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };
        toggle.VerticalOptions = LayoutOptions.Center;
        toggle.WidthRequest = 44;
        toggle.MinimumWidthRequest = 0;
        row.Add(copy);
        row.Add(toggle, 1, 0);
        return DocumentUi.Card(row, new Thickness(14, 12));
    }
}
