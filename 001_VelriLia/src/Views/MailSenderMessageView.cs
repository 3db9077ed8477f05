/*
 * Shows one MailMessageSummary as a row and redraws it whenever the summary raises
 * PropertyChanged. The summary comes from BindingContext. OnBindingContextChanged moves the
 * PropertyChanged subscription to the new summary, Unloaded drops it and Loaded restores it, so a
 * reused or reattached row follows exactly one message. Taps, the checkbox, long-press and the
 * flag pass the current summary to the callbacks given to the constructor, and do nothing while no
 * summary is bound.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Behaviors;
using VelriLia.Models;

namespace VelriLia.Views;

/// <summary>
/// Indented row for one message under an expanded sender group. A tap opens the message, the
/// checkbox or a long-press toggles its bulk selection, and the flag calls flag.
/// </summary>
public sealed class MailSenderMessageView : ContentView
{
    readonly Label _subject, _preview, _date;
    readonly BoxView _unread;
    readonly CheckBox _selection;
    MailMessageSummary? _message;
    /// <summary>Set while Render writes IsChecked, so the resulting CheckedChanged is ignored.</summary>
    bool _rendering;

    public MailSenderMessageView(Action<MailMessageSummary> open, Action<MailMessageSummary> toggleBulk, Action<MailMessageSummary> flag)
    {
        _subject = DocumentUi.Text("", 13, false, false);
        _preview = DocumentUi.Text("", 11, false, true);
        _date = DocumentUi.Text("", 9, false, true);
        _subject.LineBreakMode = _preview.LineBreakMode = LineBreakMode.TailTruncation;
        _subject.MaxLines = _preview.MaxLines = 1;
        _unread = new BoxView { WidthRequest = 8, HeightRequest = 8, CornerRadius = 4, VerticalOptions = LayoutOptions.Center };
        _unread.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        _selection = new CheckBox { IsVisible = false, VerticalOptions = LayoutOptions.Center };
        _selection.SetAppThemeColor(CheckBox.ColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        // Render sets _rendering while it writes IsChecked, so that write does not reach
        // toggleBulk as if the user had clicked the box.
        _selection.CheckedChanged += (_, _) => { if (!_rendering && _message != null) toggleBulk(_message); };
        var flagView = new MailFlagView();
        flagView.FlagTapped += (_, _) => { if (_message != null) flag(_message); };

        var row = new Grid
        {
            Padding = new Thickness(60, 6, 16, 6), ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(24), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) }
        };
        var marker = new Grid();
        // The unread dot and the checkbox share the 24-wide first column, and Render lets at most
        // one of them be visible.
        marker.Add(_unread); marker.Add(_selection);
        row.Add(marker);
        // Because the text is input-transparent, taps on the subject or preview fall through to
        // the row's tap recognizer and open the message.
        var text = new VerticalStackLayout { Spacing = 2, InputTransparent = true };
        text.Add(_subject); text.Add(_preview);
        row.Add(text, 1, 0);
        row.Add(flagView, 2, 0);
        row.Add(_date, 3, 0);
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => { if (_message != null) open(_message); };
        row.GestureRecognizers.Add(tap);
        Content = row;
        Action longPress = () => { if (_message != null) toggleBulk(_message); };
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription in two cases: when
            // OnBindingContextChanged has already subscribed before the first Loaded, and when the
            // row is loaded again.
            if (_message != null) { _message.PropertyChanged -= Changed; _message.PropertyChanged += Changed; }
            MailLongPress.Attach(row, longPress);
            Render();
        };
        Unloaded += (_, _) => { if (_message != null) _message.PropertyChanged -= Changed; };
    }

    protected override void OnBindingContextChanged()
    {
        if (_message != null) _message.PropertyChanged -= Changed;
        base.OnBindingContextChanged();
        _message = BindingContext as MailMessageSummary;
        if (_message != null) _message.PropertyChanged += Changed;
        Render();
    }

    void Changed(object? sender, PropertyChangedEventArgs e) => Render();

    void Render()
    {
        if (_message == null) return;
        _rendering = true;
        _subject.Text = _message.Subject;
        _subject.FontAttributes = _message.IsUnread ? FontAttributes.Bold : FontAttributes.None;
        _preview.Text = _message.DisplayPreview;
        _date.Text = _message.ReceivedAtText;
        // The checkbox shows in bulk mode and also for a message still selected outside it, so a
        // selection is never hidden. For example, with BulkMode false, IsBulkSelected true and
        // IsUnread true, the box shows checked and the dot stays hidden.
        _selection.IsVisible = _message.BulkMode || _message.IsBulkSelected;
        _selection.IsChecked = _message.IsBulkSelected;
        _unread.IsVisible = !_selection.IsVisible && _message.IsUnread;
        _rendering = false;
    }
}
