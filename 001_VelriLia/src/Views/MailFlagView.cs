/*
 * Draws a small flag for a mail message summary and raises FlagTapped, carrying that message, when
 * the flag area is clicked. The message comes from the binding context, and the view listens to
 * its property changes so that a change to IsFlagged repaints the flag. A transparent button
 * beneath the shape takes clicks and pointer hover, while the shape ignores input. Render works
 * out the fill and the accessibility description from the flagged state and the hover flag.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Behaviors;

namespace VelriLia.Views;

public sealed class MailFlagView : ContentView
{
    /// <summary>
    /// Input-transparent and layered above the button, so clicks and hover fall through to the
    /// button.
    /// </summary>
    private readonly Polygon _flag;
    /// <summary>
    /// Null when the binding context is not a MailMessageSummary; clicks do nothing then.
    /// </summary>
    private MailMessageSummary? _message;
    private readonly Button _hitTarget;
    private bool _isHovered;
    public event EventHandler<TappedEventArgs>? FlagTapped;
    public MailFlagView()
    {
        // The fifth point sits at (0,14) and the fourth at (8,10), which cuts a notch into the
        // bottom edge.
        _flag = new Polygon
        {
            Points = new PointCollection
            {
                new Point(0, 0),
                new Point(16, 0),
                new Point(16, 14),
                new Point(8, 10),
                new Point(0, 14)
            },
            WidthRequest = 16,
            HeightRequest = 14,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            InputTransparent = true
        };
        WidthRequest = 32;
        HeightRequest = 28;
        VerticalOptions = LayoutOptions.Start;
        _hitTarget = new Button
        {
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            CornerRadius = 0,
            Padding = 0,
            MinimumWidthRequest = 0,
            MinimumHeightRequest = 0,
            WidthRequest = 32,
            HeightRequest = 28
        };
        _hitTarget.Clicked += (_, __) => { if (_message is not null) FlagTapped?.Invoke(this, new TappedEventArgs(_message)); };
        var hover = new PointerGestureRecognizer();
        hover.PointerEntered += (_, __) => { _isHovered = true; Render(); };
        hover.PointerExited += (_, __) => { _isHovered = false; Render(); };
        _hitTarget.GestureRecognizers.Add(hover);
        var root = new Grid();
        root.Add(_hitTarget);
        root.Add(_flag);
        Content = root;
        ClickableHover.SetIsEnabled(this, true);
        Loaded += (_, __) =>
        {
            if (_message is not null)
            {
                // Removing before adding keeps a single subscription, even after
                // OnBindingContextChanged has subscribed or after repeated loads.
                _message.PropertyChanged -= Changed;
                _message.PropertyChanged += Changed;
            }

            Render();
        };
        Unloaded += (_, __) =>
        {
            _isHovered = false;
            // Detaching here stops the message's event from holding a reference to the unloaded
            // view.
            if (_message is not null) _message.PropertyChanged -= Changed;
            Render();
        };
    }
    protected override void OnBindingContextChanged()
    {
        // Detach from the old message before the base call and the new context replace it.
        if (_message is not null)
            _message.PropertyChanged -= Changed;
        base.OnBindingContextChanged();
        _message = BindingContext as MailMessageSummary;
        _isHovered = false;
        if (_message is not null)
            _message.PropertyChanged += Changed;
        Render();
    }
    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes are ignored, so unrelated updates cause no repaint.
        if (e.PropertyName == nameof(MailMessageSummary.IsFlagged))
            Render();
    }
    private void Render()
    {
        // Flagged messages show red, lighter under hover; unflagged ones show grey, or the theme
        // accent under hover.
        _flag.Fill = new SolidColorBrush(_message?.IsFlagged == true
            ? Color.FromArgb(_isHovered ? "#FF8290" : "#F04D59")
            : (_isHovered ? VelriLia.Services.ThemeService.Accent : Color.FromArgb("#7F929F")));
        SemanticProperties.SetDescription(this, _message?.IsFlagged == true ? L.Get("S1453") : L.Get("S1232"));
        SemanticProperties.SetDescription(_hitTarget, _message?.IsFlagged == true ? L.Get("S1453") : L.Get("S1232"));
    }
}
