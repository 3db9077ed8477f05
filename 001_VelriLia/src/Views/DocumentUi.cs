/*
 * Provides the shell's shared controls. DocumentUi's factories build themed labels, buttons, cards
 * and icon buttons, and restyle a bottom navigation grid in place so that the selected icon stands
 * out and the hidden labels become tooltips. The async overloads wrap the synchronous factories
 * with a per-control running flag and route the task through UserActionLoading, logging any
 * failure. FadingPreviewView splits text into two lines on a canvas, caching the split by text and
 * width, and fades the tail of the second line when text is left over. SyncBorderView runs a
 * repeating animation whose value becomes the phase of a nested drawable, which paints a dotted
 * trail around a rounded rectangle.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;

namespace VelriLia.Views;

internal static class DocumentUi
{
    /// <summary>
    /// Also sizes the navigation icons in NormalizeNavigation, so titles and navigation icons
    /// change size together.
    /// </summary>
    public const double PageTitleSize = 24;
    public const double AuthLogoSize = 80;

    public static Thickness PageHeaderPadding => new(16, 16, 16, 12);

    /// <summary>
    /// The 40-unit minimum height keeps a title row at least that tall even for small or empty
    /// text.
    /// </summary>
    public static Label PageTitle(string text)
    {
        var label = Text(text, PageTitleSize, true);
        label.MinimumHeightRequest = 40;
        label.VerticalTextAlignment = TextAlignment.Center;
        return label;
    }

    /// <summary>
    /// Mutates an existing grid rather than building one, and is driven only by child types.
    /// BoxView children are treated as separators, VerticalStackLayout children as items, and icons
    /// and labels inside each item are restyled.
    /// </summary>
    public static void NormalizeNavigation(Grid nav, string selected)
    {
        BottomNavigationLayout.Attach(nav);
        nav.HeightRequest = 54;
        nav.Padding = new Thickness(6, 0);
        nav.RowSpacing = 0;
        nav.RowDefinitions.Clear();
        // Row heights 1 + 53 add up to the 54-unit HeightRequest, so the separator row and the
        // item row fill the bar exactly.
        nav.RowDefinitions.Add(new RowDefinition(new GridLength(1)));
        nav.RowDefinitions.Add(new RowDefinition(new GridLength(53)));

        foreach (var separator in nav.Children.OfType<BoxView>())
        {
            // Negative margins equal to the grid's 6-unit horizontal padding let the separator
            // span the full width.
            separator.Margin = new Thickness(-6, 0, -6, 0);
            separator.HeightRequest = 1;
        }

        foreach (var stack in nav.Children.OfType<VerticalStackLayout>())
        {
            stack.Spacing = 0;
            stack.VerticalOptions = LayoutOptions.Fill;
            stack.HorizontalOptions = LayoutOptions.Fill;
            // Vertical padding 14.5 + 24 (icon) + 14.5 = 53, which exactly fills the item row, so
            // the icon sits centered.
            stack.Padding = new Thickness(0, 14.5);

            foreach (var icon in stack.Children.OfType<ThinIconView>())
            {
                icon.WidthRequest = icon.HeightRequest = PageTitleSize;
                icon.IsNavigationIcon = true;
                icon.LineWidth = 1.5;
                // An icon is active only when it equals the icon mapped from the selected key;
                // every other icon gets the inactive colors.
                var active = icon.Icon == BottomNavigationLayout.Icon(selected);
                icon.SetAppThemeColor(
                    ThinIconView.IconColorProperty,
                    Color.FromArgb(active ? "#0075A8" : "#405F87"),
                    Color.FromArgb(active ? "#00D9F5" : "#B8CEE0"));
                // Lets taps on the icon reach the stack beneath it.
                icon.InputTransparent = true;
            }

            foreach (var label in stack.Children.OfType<Label>())
            {
                label.FontAttributes = FontAttributes.None;
                label.FontSize = 10;
                label.HeightRequest = 16;
                label.MaxLines = 1;
                label.LineBreakMode = LineBreakMode.TailTruncation;
                label.VerticalTextAlignment = TextAlignment.Center;
                label.HorizontalTextAlignment = TextAlignment.Center;
                // The label is never shown; its text survives only as the stack's tooltip and
                // semantic description.
                label.IsVisible = false;
                void SetNavigationTooltip()
                {
                    ToolTipProperties.SetText(stack, label.Text);
                    SemanticProperties.SetDescription(stack, label.Text);
                }

                SetNavigationTooltip();
                // Keeps the tooltip and description in step whenever the label's Text is replaced
                // later.
                label.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == Label.TextProperty.PropertyName) SetNavigationTooltip();
                };
            }
        }
    }

    /// <summary>
    /// Used by Card and non-primary buttons; raised picks the stronger background of the two for
    /// each theme.
    /// </summary>
    public static void Surface(VisualElement view, bool raised = false)
    {
        view.SetAppThemeColor(
            VisualElement.BackgroundColorProperty,
            Color.FromArgb(raised ? "#E2F3FC" : "#EFF8FD"),
            Color.FromArgb(raised ? "#243440" : "#1A232B"));
    }

    /// <summary>strong and semibold are bold; secondary, dim, isMuted and small are muted; wrap
    /// breaks long text into lines; selectable text is left to the platform's label.</summary>
    public static Label Text(string text = "", double size = 14, bool bold = false, bool muted = false,
        bool strong = false, bool semibold = false, bool secondary = false, bool dim = false, bool isMuted = false,
        bool small = false, bool selectable = false, bool wrap = false)
    {
        // Any of bold, strong or semibold yields Bold, and the default size is 14.
        var label = new Label { Text = text, FontSize = size, FontAttributes = bold || strong || semibold ? FontAttributes.Bold : FontAttributes.None, VerticalOptions = LayoutOptions.Center };
        if (muted || secondary || dim || isMuted || small) label.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#405F87"), Color.FromArgb("#B8CEE0"));
        else label.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        if (wrap) label.LineBreakMode = LineBreakMode.WordWrap;
        return label;
    }

    /// <summary>
    /// Primary buttons get accent background and text colors; others take the raised surface with
    /// black or white text. The click event just invokes the action.
    /// </summary>
    public static Button Button(string text, Action clicked, bool primary = false)
    {
        var button = new Button { Text = text, HeightRequest = 44, CornerRadius = 9, Padding = new Thickness(12, 0), FontSize = 14 };
        if (primary)
        {
            button.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#0075A8"), Color.FromArgb("#00D9F5"));
            button.SetAppThemeColor(Microsoft.Maui.Controls.Button.TextColorProperty, Colors.White, Color.FromArgb("#102B40"));
        }
        else
        {
            Surface(button, true);
            button.SetAppThemeColor(Microsoft.Maui.Controls.Button.TextColorProperty, Colors.Black, Colors.White);
        }

        button.Clicked += (_, _) => clicked();
        Behaviors.ClickableHover.SetIsEnabled(button, true);
        return button;
    }

    /// <summary>
    /// The running flag is captured per button, so taps while the task is still awaiting return at
    /// once. The lambda reads button only when clicked, after the assignment below has finished.
    /// </summary>
    public static Button Button(string text, Func<Task> clicked, bool primary = false)
    {
        Button? button = null;
        var running = false;
        button = Button(text, (Action)(async () =>
        {
            if (running) return;
            running = true;
            try
            {
                // An asynchronous user action keeps its control locked for
                // the same lifetime as the action it starts.
                await UserActionLoading.RunAsync(button!, clicked);
            }
            catch (Exception ex)
            {
                // The exception is logged here instead of escaping the async lambda, which has no
                // caller to receive it.
                await Services.ErrorLogService.LogAsync(ex, "user-button-action");
            }
            finally
            {
                // Reset in finally so the button accepts taps again after a failure as well as
                // after success.
                running = false;
            }
        }), primary);
        return button;
    }

    /// <summary>
    /// A default padding is a zero Thickness, so the content touches the rounded edge unless
    /// padding is passed.
    /// </summary>
    public static Border Card(View view, Thickness padding = default)
    {
        var border = new Border { Content = view, StrokeThickness = 0 };
        border.StrokeShape = new RoundRectangle { CornerRadius = 10 };
        border.Padding = padding;
        Surface(border, true);
        return border;
    }

    /// <summary>
    /// Places a 21-unit glyph in a 40-unit transparent tap target; description serves both as the
    /// accessible name and as the tooltip.
    /// </summary>
    public static Border IconButton(ThinIcon icon, string description, Action clicked)
    {
        var glyph = new ThinIconView
        {
            Icon = icon,
            WidthRequest = 21,
            HeightRequest = 21,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        glyph.SetAppThemeColor(ThinIconView.IconColorProperty, Color.FromArgb("#0B2854"), Colors.White);
        var button = new Border
        {
            Content = glyph,
            WidthRequest = 40,
            HeightRequest = 40,
            BackgroundColor = Colors.Transparent,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 }
        };
        var gesture = new TapGestureRecognizer();
        gesture.Tapped += (_, _) => clicked();
        button.GestureRecognizers.Add(gesture);
        SemanticProperties.SetDescription(button, description);
        ToolTipProperties.SetText(button, description);
        Behaviors.ClickableHover.SetIsEnabled(button, true);
        return button;
    }

    /// <summary>
    /// Same guard as the async Button overload; failures are logged with a separate tag so icon
    /// actions can be told apart.
    /// </summary>
    public static Border IconButton(ThinIcon icon, string description, Func<Task> clicked)
    {
        Border? button = null;
        var running = false;
        button = IconButton(icon, description, (Action)(async () =>
        {
            if (running) return;
            running = true;
            try
            {
                // Toolbar icons share the same locked, awaited path as
                // labelled buttons.
                await UserActionLoading.RunAsync(button!, clicked);
            }
            catch (Exception ex)
            {
                await Services.ErrorLogService.LogAsync(ex, "user-icon-action");
            }
            finally
            {
                running = false;
            }
        }));
        return button;
    }
}

/// <summary>
/// Two-line record preview text whose trailing edge fades into the record
/// surface when the text overflows.
/// </summary>
public sealed class FadingPreviewView : GraphicsView, IDrawable
{
    /// <summary>
    /// All three properties bind two-way by default, and each change goes through Changed.
    /// </summary>
    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(nameof(Text), typeof(string), typeof(FadingPreviewView), "", BindingMode.TwoWay, propertyChanged: Changed);
    public static readonly BindableProperty TextColorProperty =
        BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(FadingPreviewView), Colors.White, BindingMode.TwoWay, propertyChanged: Changed);
    public static readonly BindableProperty SurfaceColorProperty =
        BindableProperty.Create(nameof(SurfaceColor), typeof(Color), typeof(FadingPreviewView), Colors.Black, BindingMode.TwoWay, propertyChanged: Changed);

    private static readonly Microsoft.Maui.Graphics.Font PreviewFont = new("Open Sans");
    /// <summary>
    /// _measuredText and _measuredWidth are the cache key for _first, _second and _overflow; Draw
    /// recomputes the split only when either differs.
    /// </summary>
    private string? _measuredText;
    private float _measuredWidth;
    private string _first = "";
    private string _second = "";
    private bool _overflow;

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public Color TextColor
    {
        get => (Color)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public Color SurfaceColor
    {
        get => (Color)GetValue(SurfaceColorProperty);
        set => SetValue(SurfaceColorProperty, value);
    }

    public FadingPreviewView()
    {
        Drawable = this;
        InputTransparent = true;
    }

    /// <summary>
    /// Updates the accessible description to the full text, not just the two visible lines, then
    /// requests a redraw.
    /// </summary>
    private static void Changed(BindableObject sender, object? oldValue, object? newValue)
    {
        var view = (FadingPreviewView)sender;
        SemanticProperties.SetDescription(view, view.Text ?? "");
        view.Invalidate();
    }

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        var width = dirtyRect.Width;
        // A zero or negative width would make TakeLine measure against nothing, so nothing is
        // drawn.
        if (width <= 0) return;

        var text = Text ?? "";
        // The first line breaks at a word; the second breaks per text element so it fills the
        // width. Any remainder sets _overflow, which enables the fade.
        if (_measuredText != text || _measuredWidth != width)
        {
            (_first, var rest) = TakeLine(text, width, canvas);
            (_second, rest) = TakeLine(rest, width, canvas, false);
            _overflow = rest.Length > 0;
            _measuredText = text;
            _measuredWidth = width;
        }

        canvas.SaveState();
        // 29 is two 14.5-unit lines, so nothing drawn below the second line shows.
        canvas.ClipRectangle(0, 0, width, 29);
        canvas.Font = PreviewFont;
        canvas.FontSize = 11;
        canvas.FontColor = TextColor;
        canvas.DrawString(_first, 0, 0, width, 14.5f, HorizontalAlignment.Left, VerticalAlignment.Top);
        canvas.DrawString(_second, 0, 14.5f, width, 14.5f, HorizontalAlignment.Left, VerticalAlignment.Top);
        if (_overflow)
        {
            // The fade covers at most the last 32 units of the second line only, shrinking to the
            // full width on narrower views.
            var fadeWidth = Math.Min(32f, width);
            var fade = new RectF(width - fadeWidth, 14.5f, fadeWidth, 14.5f);
            // Horizontal gradient across the fade rectangle, from a transparent surface color to
            // solid surface, so the text appears to dissolve into the background.
            var paint = new LinearGradientPaint
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops =
                [
                    new PaintGradientStop(0, SurfaceColor.WithAlpha(0)),
                    new PaintGradientStop(1, SurfaceColor)
                ]
            };
            canvas.SetFillPaint(paint, fade);
            canvas.FillRectangle(fade);
        }
        canvas.RestoreState();
    }

    /// <summary>
    /// Returns the longest prefix that fits the width and the trimmed rest, measured with the same
    /// font and size that Draw uses.
    /// </summary>
    private static (string Line, string Remainder) TakeLine(string text, float width, ICanvas canvas, bool wrapAtWord = true)
    {
        if (text.Length == 0) return ("", "");
        // Start indices of text elements, so a cut never splits a combining sequence.
        var units = StringInfo.ParseCombiningCharacters(text);
        int low = 0, high = units.Length;
        // Binary search for the largest element count whose prefix fits; middle rounds up so low
        // always advances and the loop ends.
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            // Past the last element start, the prefix is the whole text.
            var length = middle == units.Length ? text.Length : units[middle];
            if (canvas.GetStringSize(text[..length], PreviewFont, 11f).Width <= width) low = middle;
            else high = middle - 1;
        }

        // At least one element is taken even when none fits, so each call consumes text and
        // callers cannot stall on an over-wide first character.
        var take = Math.Max(1, low);
        var index = take >= units.Length ? text.Length : units[take];
        if (wrapAtWord && index < text.Length)
        {
            // Searches backward over the whole prefix for a space. For "Hello world" where "Hello
            // wo" fits, index is 8, the space at 5 is found, and the result is ("Hello", "world").
            var space = text.LastIndexOf(' ', Math.Max(0, index - 1), index);
            // A space at 0 is ignored so a leading space cannot produce an empty line.
            if (space > 0) index = space;
        }

        var line = text[..index].TrimEnd();
        return (line, text[index..].TrimStart());
    }
}

/// <summary>
/// Naming Key as the content property lets XAML pass the key without writing Key=.
/// </summary>
[ContentProperty("Key")]
public sealed class LocExtension : IMarkupExtension<string>
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Returns a plain string when the markup is evaluated, not a binding, so it does not follow
    /// later changes.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider) => Services.L.Get(Key);
    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}

/// <summary>The single compact control geometry for option switches in the shell.</summary>
public sealed class SegmentButton : Button
{
    /// <summary>
    /// Height 44 and corner radius 9 match DocumentUi.Button, and a zero minimum width lets
    /// segments shrink to fit their row.
    /// </summary>
    public SegmentButton()
    {
        FontFamily = "OpenSansRegular";
        FontSize = 14;
        FontAttributes = FontAttributes.None;
        CharacterSpacing = 0;
        TextTransform = TextTransform.None;
        Padding = new Thickness(8, 0);
        HeightRequest = MinimumHeightRequest = 44;
        MinimumWidthRequest = 0;
        CornerRadius = 9;
        BorderWidth = 0;
        VelriLia.Behaviors.ClickableHover.SetIsEnabled(this, true);
    }
}

/// <summary>One loading indicator for protocol-wide synchronization paths.</summary>
public sealed class SyncBorderView : GraphicsView
{
    // The border is painted by a retained drawable while the operation is
    // busy, instead of animating Border stroke properties on every frame.
    public static readonly BindableProperty IsRunningProperty =
        BindableProperty.Create(nameof(IsRunning), typeof(bool), typeof(SyncBorderView), false, BindingMode.TwoWay, propertyChanged: OnIsRunningChanged);
    /// <summary>
    /// A fixed name lets UpdateAnimation abort the previous run before starting another.
    /// </summary>
    private const string AnimationName = "SyncBorderAnimation";

    private readonly SyncBorderDrawable _drawable;

    public SyncBorderView()
    {
        _drawable = new SyncBorderDrawable();
        Drawable = _drawable;
        // Hidden and non-interactive until IsRunning turns on.
        IsVisible = false;
        InputTransparent = true;
    }

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    private static void OnIsRunningChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((SyncBorderView)bindable).UpdateAnimation((bool)newValue);
    }

    /// <summary>
    /// Aborting first means that setting IsRunning to true twice cannot stack two animations, and
    /// false stops the animation at once.
    /// </summary>
    private void UpdateAnimation(bool isRunning)
    {
        this.AbortAnimation(AnimationName);
        IsVisible = isRunning;
        if (!isRunning) return;

        // Each tick maps the 0–1 animation value to the drawable's phase and redraws. It ticks
        // every 16 ms, takes 1150 ms per lap and repeats while IsRunning holds.
        var animation = new Animation(value =>
        {
            _drawable.Phase = (float)value;
            Invalidate();
        });
        // Continue while the operation remains.
        animation.Commit(this, AnimationName, 16, 1150, Easing.Linear, repeat: () => IsRunning);
    }

    /// <summary>
    /// Phase is the head dot's position as a fraction of the perimeter, from 0 to 1.
    /// </summary>
    private sealed class SyncBorderDrawable : IDrawable
    {
        public float Phase { get; set; }

        public void Draw(ICanvas canvas, RectF dirtyRect)
        {
            if (dirtyRect.Width <= 0 || dirtyRect.Height <= 0) return;

            // Keeps dot centers 1.5 units inside the view's edge.
            const float inset = 1.5f;
            var bounds = new RectF(dirtyRect.Left + inset, dirtyRect.Top + inset,
                dirtyRect.Width - inset * 2, dirtyRect.Height - inset * 2);
            // Radius is capped at 9 and at half the shorter side. For a 20-unit-high view the
            // bounds are 17 high, so the radius is 8.5.
            var radius = Math.Min(9, Math.Min(bounds.Width, bounds.Height) / 2);
            // Draws 18 dots from oldest to head, each 0.0075 of the perimeter behind the next, so
            // the trail spans 0.1275. A negative position wraps to the end of the loop.
            for (var step = 17; step >= 0; step--)
            {
                var trail = Phase - step * 0.0075f;
                if (trail < 0) trail += 1;
                var point = GetPointOnRoundedRectangle(bounds, radius, trail);
                // Step 17 gives alpha 0.16 and step 0 gives 1.0; the three leading dots are also
                // larger.
                var progress = (17 - step) / 17f;
                canvas.FillColor = Colors.White.WithAlpha(0.16f + progress * 0.84f);
                canvas.FillCircle(point.X, point.Y, step < 3 ? 1.55f : 1.2f);
            }
        }

        /// <summary>
        /// Walks clockwise from the left end of the top edge through edges and quarter arcs. For
        /// 100×40 bounds with radius 9 the perimeter is about 264.6, and progress 0.5 lands at the
        /// end of the bottom-right arc. Angles use screen coordinates, where −π/2 points up.
        /// </summary>
        private static PointF GetPointOnRoundedRectangle(RectF bounds, float radius, float progress)
        {
            var flatWidth = bounds.Width - radius * 2;
            var flatHeight = bounds.Height - radius * 2;
            var arc = MathF.PI * radius / 2;
            var perimeter = flatWidth * 2 + flatHeight * 2 + arc * 4;
            var distance = progress * perimeter;

            if (distance <= flatWidth)
                return new PointF(bounds.Left + radius + distance, bounds.Top);
            distance -= flatWidth;
            if (distance <= arc)
                return ArcPoint(bounds.Right - radius, bounds.Top + radius, radius, -MathF.PI / 2 + distance / radius);
            distance -= arc;
            if (distance <= flatHeight)
                return new PointF(bounds.Right, bounds.Top + radius + distance);
            distance -= flatHeight;
            if (distance <= arc)
                return ArcPoint(bounds.Right - radius, bounds.Bottom - radius, radius, distance / radius);
            distance -= arc;
            if (distance <= flatWidth)
                return new PointF(bounds.Right - radius - distance, bounds.Bottom);
            distance -= flatWidth;
            if (distance <= arc)
                return ArcPoint(bounds.Left + radius, bounds.Bottom - radius, radius, MathF.PI / 2 + distance / radius);
            distance -= arc;
            if (distance <= flatHeight)
                return new PointF(bounds.Left, bounds.Bottom - radius - distance);
            distance -= flatHeight;
            // Whatever remains lies on the top-left arc, which includes progress 1.
            return ArcPoint(bounds.Left + radius, bounds.Top + radius, radius, MathF.PI + distance / radius);
        }

        private static PointF ArcPoint(float centerX, float centerY, float radius, float angle)
        {
            return new PointF(centerX + MathF.Cos(angle) * radius,
                centerY + MathF.Sin(angle) * radius);
        }
    }
}
