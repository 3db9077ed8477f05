/*
 * Shows a 46-by-46 tile for one mail message: a colored avatar with initials, or a selection box
 * in the same spot. The box replaces the avatar while the pointer hovers, while the message is
 * bulk-selected, or while bulk mode is on. The message comes from BindingContext, and the view
 * listens to its PropertyChanged so Render redraws the tile whenever the message changes. Tapping
 * changes nothing here; it raises SelectionRequested for the host to handle.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using VelriLia.Models;
using VelriLia.Services;
using System.ComponentModel;

namespace VelriLia.Views;

public sealed class MailSelectionAvatar : ContentView
{
    readonly Border _avatar;
    readonly Label _initials;
    readonly Border _box;
    readonly ThinIconView _check;
    /// <summary>
    /// Null when BindingContext is not a MailMessageSummary; Render then returns early and the
    /// previous visuals stay as they are.
    /// </summary>
    MailMessageSummary? _message;
    /// <summary>
    /// True while the pointer is over the tile; rebinding clears it so a reused view does not show
    /// a hover box for a new message.
    /// </summary>
    bool _hover;

    public event EventHandler? SelectionRequested;

    public MailSelectionAvatar()
    {
        WidthRequest = 46;
        HeightRequest = 46;

        _initials = DocumentUi.Text("", 14, true, false);
        _initials.TextColor = Colors.White;
        _initials.HorizontalOptions = LayoutOptions.Center;
        _avatar = new Border { Content = _initials, StrokeThickness = 0 };
        _avatar.StrokeShape = new RoundRectangle { CornerRadius = 4 };
        // Children ignore input so pointer and tap events reach the recognizers attached to this
        // view.
        _avatar.InputTransparent = true;

        _check = new ThinIconView
        {
            Icon = ThinIcon.Check, WidthRequest = 20, HeightRequest = 20, LineWidth = 2.5,
            IconColor = Color.FromArgb("#102B40")
        };
        _box = new Border
        {
            Content = _check,
            WidthRequest = 24, HeightRequest = 24, StrokeThickness = 1.5,
            StrokeShape = new RoundRectangle { CornerRadius = 3 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
        // Avatar and box share one grid cell; Render makes exactly one of them visible.
        var grid = new Grid();
        grid.Add(_avatar);
        grid.Add(_box);
        Content = grid;

        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += (_, _) => { _hover = true; Render(); };
        pointer.PointerExited += (_, _) => { _hover = false; Render(); };
        GestureRecognizers.Add(pointer);

        var tap = new TapGestureRecognizer();
        // No state changes here; the tile only redraws once the message raises PropertyChanged.
        tap.Tapped += (_, _) => SelectionRequested?.Invoke(this, EventArgs.Empty);
        GestureRecognizers.Add(tap);

        Unloaded += (_, _) => { if (_message != null) _message.PropertyChanged -= Changed; };
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription when OnBindingContextChanged has
            // already subscribed before Loaded; otherwise Render would run twice per change.
            if (_message != null) { _message.PropertyChanged -= Changed; _message.PropertyChanged += Changed; }
            Render();
        };
    }

    protected override void OnBindingContextChanged()
    {
        // Detach from the outgoing message so its changes no longer redraw this view.
        if (_message != null) _message.PropertyChanged -= Changed;
        base.OnBindingContextChanged();
        _message = BindingContext as MailMessageSummary;
        _hover = false;
        if (_message != null) _message.PropertyChanged += Changed;
        Render();
    }

    void Changed(object? sender, PropertyChangedEventArgs args) => Render();

    void Render()
    {
        if (_message == null) return;
        // Example: no hover, not selected, BulkMode on gives selecting true, so the avatar hides
        // and an empty box shows with no check mark.
        var selecting = _hover || _message.IsBulkSelected || _message.BulkMode;
        _avatar.IsVisible = !selecting;
        _avatar.BackgroundColor = Color.FromArgb(_message.AvatarColor);
        _initials.Text = _message.Initials;
        _box.IsVisible = selecting;
        _check.IsVisible = _message.IsBulkSelected;
        _check.SetAppThemeColor(ThinIconView.IconColorProperty, Colors.White, Color.FromArgb("#102B40"));
        // A selected box gets a filled background; an unselected one stays transparent and shows
        // only its stroke. Each call takes a light value, then a dark value.
        _box.SetAppThemeColor(BackgroundColorProperty,
            _message.IsBulkSelected ? Color.FromArgb("#0075A8") : Colors.Transparent,
            _message.IsBulkSelected ? Color.FromArgb("#00D9F5") : Colors.Transparent);
        _box.SetAppThemeColor(Border.StrokeProperty,
            Color.FromArgb(_message.IsBulkSelected ? "#0075A8" : "#617586"),
            Color.FromArgb(_message.IsBulkSelected ? "#00D9F5" : "#9AB1C1"));
        // The accessibility description follows the selection state, so it is refreshed on every
        // render.
        SemanticProperties.SetDescription(this,
            _message.IsBulkSelected ? L.Get("S1451") : L.Get("S0315"));
    }
}
