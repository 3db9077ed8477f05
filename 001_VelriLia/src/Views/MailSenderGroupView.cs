/*
 * Draws one row for a group of messages from a sender: a divider, a provider badge over an avatar,
 * title, subject and status lines, and the date above a chevron. The view never changes the group
 * itself. Tapping the row calls the toggle callback, while a long press or a checkbox change calls
 * the select callback. It binds to a MailSenderGroup through BindingContext and subscribes to its
 * PropertyChanged, and Render rebuilds every visual from the group's flags, its Messages and its
 * Latest message. The _rendering flag keeps Render's own checkbox updates from being reported as
 * user selections.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using VelriLia.Behaviors;
using VelriLia.Models;
using VelriLia.Services;
using System.ComponentModel;

namespace VelriLia.Views;

public sealed class MailSenderGroupView : ContentView
{
    readonly Label _title, _subject, _status, _date, _initials, _provider;
    readonly Border _avatar, _badge;
    readonly CheckBox _selection;
    readonly ThinIconView _chevron;
    MailSenderGroup? _group;
    /// <summary>
    /// True only inside Render, so CheckedChanged fired by setting IsChecked there does not call
    /// the select callback.
    /// </summary>
    bool _rendering;
    /// <summary>
    /// Set only while the pointer is over the avatar area, not the whole row.
    /// </summary>
    bool _hover;

    /// <summary>
    /// The host supplies toggle and select; this view just forwards the bound group to them.
    /// </summary>
    public MailSenderGroupView(Action<MailSenderGroup> toggle, Action<MailSenderGroup> select)
    {
        _title = DocumentUi.Text("", 14, true, false);
        _subject = DocumentUi.Text("", 12, false, true);
        _status = DocumentUi.Text("", 11, false, true);
        _date = DocumentUi.Text("", 9, false, true);
        _initials = DocumentUi.Text("", 14, true, false);
        _provider = DocumentUi.Text("", 8, true, false);
        _selection = new CheckBox { Color = Color.FromArgb("#00D9F5"), IsVisible = false };
        _selection.HorizontalOptions = LayoutOptions.Center;
        _selection.VerticalOptions = LayoutOptions.Center;
        _chevron = new ThinIconView { Icon = ThinIcon.ChevronDown, WidthRequest = 18, HeightRequest = 18 };

        // Row 0 holds the divider and row 1 holds the content.
        var row = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };
        var divider = new BoxView { HeightRequest = 1, Margin = new Thickness(0, 0, 16, 0) };
        divider.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#C5D9E5"), Color.FromArgb("#354C5A"));
        row.Add(divider);
        var main = new Grid
        {
            Padding = new Thickness(8, 8, 16, 8), ColumnSpacing = 8,
            ColumnDefinitions = { new ColumnDefinition(52), new ColumnDefinition(GridLength.Star), new ColumnDefinition(64) }
        };
        row.Add(main, 0, 1);
        _initials.TextColor = _provider.TextColor = Colors.White;
        _initials.HorizontalOptions = _provider.HorizontalOptions = LayoutOptions.Center;
        _badge = new Border
        {
            Content = _provider, HeightRequest = 14, WidthRequest = 46, Padding = 0, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 4 }
        };
        _avatar = new Border
        {
            Content = _initials, HeightRequest = 46, WidthRequest = 46, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 4 }, InputTransparent = true
        };
        var avatarHost = new Grid { HeightRequest = 46, WidthRequest = 46 };
        // The checkbox sits over the avatar in one cell; Render keeps exactly one of the two
        // visible.
        avatarHost.Add(_avatar); avatarHost.Add(_selection);
        var avatarPointer = new PointerGestureRecognizer();
        avatarPointer.PointerEntered += (_, _) => { _hover = true; Render(); };
        avatarPointer.PointerExited += (_, _) => { _hover = false; Render(); };
        avatarHost.GestureRecognizers.Add(avatarPointer);
        var sender = new VerticalStackLayout
        {
            Spacing = 3, HorizontalOptions = LayoutOptions.Center
        };
        sender.Add(_badge);
        sender.Add(avatarHost);
        main.Add(sender);

        // The text ignores input so taps on it reach the tap recognizer on main.
        var stack = new VerticalStackLayout
        {
            Spacing = 5, VerticalOptions = LayoutOptions.Center, InputTransparent = true
        };
        _title.LineBreakMode = _subject.LineBreakMode = _status.LineBreakMode = LineBreakMode.TailTruncation;
        _title.MaxLines = _subject.MaxLines = _status.MaxLines = 1;
        stack.Add(_title); stack.Add(_subject); stack.Add(_status);
        main.Add(stack, 1, 0);

        var end = new VerticalStackLayout { Spacing = 12, HorizontalOptions = LayoutOptions.End, InputTransparent = true };
        _chevron.HorizontalOptions = LayoutOptions.End;
        _chevron.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
        end.Add(_date); end.Add(_chevron);
        main.Add(end, 2, 0);
        var mainTap = new TapGestureRecognizer();
        mainTap.Tapped += (_, _) => { if (_group != null) toggle(_group); };
        main.GestureRecognizers.Add(mainTap);
        // Ignores changes made by Render and reacts only to the user toggling the box.
        _selection.CheckedChanged += (_, _) => { if (!_rendering && _group != null) select(_group); };
        _selection.SetAppThemeColor(CheckBox.ColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
        Content = row;
        Action longPress = () => { if (_group != null) select(_group); };
        Loaded += (_, _) =>
        {
            // Remove then add, so a group already subscribed in OnBindingContextChanged is not
            // subscribed twice.
            if (_group != null)
            {
                _group.PropertyChanged -= Changed;
                _group.PropertyChanged += Changed;
            }
            MailLongPress.Attach(main, longPress);
            Render();
        };
        // Detaching on unload means the group's event no longer holds a reference to this view.
        Unloaded += (_, _) => { if (_group != null) _group.PropertyChanged -= Changed; };
    }

    protected override void OnBindingContextChanged()
    {
        // Unsubscribe from the previous group before BindingContext is read again.
        if (_group != null) _group.PropertyChanged -= Changed;
        base.OnBindingContextChanged();
        _group = BindingContext as MailSenderGroup;
        _hover = false;
        if (_group != null) _group.PropertyChanged += Changed;
        Render();
    }

    void Changed(object? sender, PropertyChangedEventArgs e) => Render();

    void Render()
    {
        if (_group == null) return;
        _rendering = true;
        // Subject, date, initials and both colors come from Latest, so the row reflects the
        // group's newest message.
        _title.Text = _group.Title; _subject.Text = _group.Latest.Subject; _status.Text = _group.Status;
        // The light-theme value is fixed; the dark-theme value switches to the highlight color
        // when any message is unread and is white otherwise.
        _status.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#0075A8"),
            _group.Messages.Any(m => m.IsUnread) ? Color.FromArgb("#00D9F5") : Colors.White);
        // Two-digit day, a dot, then two-digit month, with no year.
        _date.Text = _group.Latest.LocalReceivedAt.ToString("dd.MM");
        _initials.Text = _group.Latest.Initials; _provider.Text = _group.Latest.ProviderName;
        _avatar.BackgroundColor = Color.FromArgb(_group.Latest.AvatarColor);
        _badge.BackgroundColor = Color.FromArgb(_group.Latest.ProviderColor);
        // Turns the chevron upside down while the group is expanded.
        _chevron.Rotation = _group.Expanded ? 180 : 0;
        // Example: no hover, nothing selected, one message in BulkMode makes the checkbox visible
        // anyway.
        _selection.IsVisible = _hover || _group.AnySelected || _group.Messages.Any(m => m.BulkMode);
        // Checked only when every message is selected, so a partly selected group shows a visible
        // but unchecked box.
        _selection.IsChecked = _group.AllSelected;
        _avatar.IsVisible = !_selection.IsVisible;
        SemanticProperties.SetDescription(_selection, L.Get("S0310"));
        // Any later CheckedChanged is treated as a user action again.
        _rendering = false;
    }
}
