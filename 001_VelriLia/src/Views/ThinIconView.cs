/*
 * Draws one of many fixed line icons into a view, where the view serves as its own drawing source,
 * so the framework calls Draw whenever Invalidate runs. Each bindable property's change callback
 * invalidates, so setting Icon, IconColor, LineWidth, HasPlate or IsNavigationIcon redraws the
 * view. Draw can fill a rounded plate and then shrink the work area to a centred 24x24 box. It
 * maps a 24-unit design grid onto the area with a translate and a scale, and navigation icons get
 * a second fit to a 20-unit box. A switch on Icon then strokes hard-coded shapes through the Line,
 * Polyline and Dot helpers, and a SaveState/RestoreState pair keeps transforms and colours from
 * leaking into later draws.
 */
using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>
/// Acting as its own IDrawable lets Draw read the bindable properties directly, with no separate
/// drawable object to keep in sync.
/// </summary>
public sealed class ThinIconView : GraphicsView, IDrawable
{
    /// <summary>
    /// When true, Draw fills the whole view with a rounded plate and then draws the icon in a fixed
    /// 24x24 box at its centre, whatever size the view has.
    /// </summary>
    public static readonly BindableProperty HasPlateProperty = BindableProperty.Create(
        nameof(HasPlate), typeof(bool), typeof(ThinIconView), false,
        propertyChanged: (bindable, _, _) => ((ThinIconView)bindable).Invalidate());

    public bool HasPlate
    {
        get => (bool)GetValue(HasPlateProperty);
        set => SetValue(HasPlateProperty, value);
    }

    /// <summary>
    /// When true, Draw refits the icon's own drawn extent, taken from a per-icon table, so that its
    /// longer side spans 20 of the 24 grid units and its centre sits at the grid centre.
    /// </summary>
    public bool IsNavigationIcon
    {
        get => (bool)GetValue(IsNavigationIconProperty);
        set => SetValue(IsNavigationIconProperty, value);
    }

    /// <summary>
    /// Declared below its accessor but still a static readonly field, so it exists before any
    /// instance reads it; like the others it only triggers a redraw.
    /// </summary>
    public static readonly BindableProperty IsNavigationIconProperty = BindableProperty.Create(
        nameof(IsNavigationIcon), typeof(bool), typeof(ThinIconView), false,
        propertyChanged: (bindable, _, _) => ((ThinIconView)bindable).Invalidate());

    public ThinIconView()
    {
        // Without this assignment the GraphicsView has nothing to call, and the view stays blank.
        Drawable = this;
        // The view takes no input, so taps pass through to whatever lies under or around the icon.
        InputTransparent = true;
        // Ties IconColor to the app theme, so the theme-dependent pair replaces the plain
        // Colors.White default declared on IconColorProperty.
        this.SetAppThemeColor(IconColorProperty, 
            Color.FromArgb("#0B2854"), // Dark blue for light mode
            Colors.White);              // White for dark mode
    }

    /// <summary>
    /// Defaults to ThinIcon.Mail, so a view with no Icon set still draws the mail shape.
    /// </summary>
    public ThinIcon Icon
    {
        get => (ThinIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Color IconColor
    {
        get => (Color)GetValue(IconColorProperty);
        set => SetValue(IconColorProperty, value);
    }

    /// <summary>
    /// The width is set on the canvas after it is scaled, so it counts in grid units: the default
    /// 1.5 gives 1.5 pixels in a 24-pixel box and about 3 pixels in a 48-pixel box.
    /// </summary>
    public double LineWidth
    {
        get => (double)GetValue(LineWidthProperty);
        set => SetValue(LineWidthProperty, value);
    }

    public static readonly BindableProperty IconProperty = BindableProperty.Create(
        nameof(Icon), typeof(ThinIcon), typeof(ThinIconView), ThinIcon.Mail,
        propertyChanged: (bindable, _, _) => ((ThinIconView)bindable).Invalidate());

    public static readonly BindableProperty IconColorProperty = BindableProperty.Create(
        nameof(IconColor), typeof(Color), typeof(ThinIconView), Colors.White,
        propertyChanged: (bindable, _, _) => ((ThinIconView)bindable).Invalidate());

    public static readonly BindableProperty LineWidthProperty = BindableProperty.Create(
        nameof(LineWidth), typeof(double), typeof(ThinIconView), 1.5,
        propertyChanged: (bindable, _, _) => ((ThinIconView)bindable).Invalidate());

    /// <summary>
    /// Uses dirtyRect as the full layout box for sizing and centring, so the result depends on the
    /// framework passing the view's whole area.
    /// </summary>
    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // The plate has its own save and restore so that its fill colour does not carry into the
        // icon setup below.
        if (HasPlate)
        {
            canvas.SaveState();
            // The plate fill is chosen from ThemeService.IsDark at draw time; a theme switch
            // changes the plate only on the next redraw.
            canvas.FillColor = ThemeService.IsDark ? Color.FromArgb("#243440") : Color.FromArgb("#E2F3FC");
            canvas.FillRoundedRectangle(dirtyRect.X, dirtyRect.Y, dirtyRect.Width, dirtyRect.Height, 9);
            canvas.RestoreState();
            // Replaces the layout box with a 24x24 square on the same centre, e.g. a 40x40 view at
            // the origin gives (8, 8, 24, 24). A view smaller than 24 lets the icon spill past the
            // plate.
            dirtyRect = new RectF(dirtyRect.Center.X - 12, dirtyRect.Center.Y - 12, 24, 24);
        }

        // Default icon box is 24x24.
        var size = Math.Min(dirtyRect.Width, dirtyRect.Height);
        // These three icons are capped at 18 pixels, i.e. drawn at most at three quarters of the
        // grid: in a 24-pixel box size becomes 18 and unit 0.75.
        if (Icon is ThinIcon.Menu or ThinIcon.Close or ThinIcon.ChevronDown)
            size = Math.Min(size, 18);
        // Pixels per grid unit, taken from the shorter side so the square grid always fits: a
        // 48x32 view gives size 32 and unit about 1.333.
        var unit = size / 24;
        // A zero-sized view, e.g. before layout, returns here before SaveState, so no save is left
        // without its restore.
        if (unit <= 0)
            return;

        canvas.SaveState();
        // Moves the grid origin so the 24-unit square is centred: for the 48x32 view the centre is
        // (24, 16), and minus 12*1.333 gives an origin of (8, 0), spanning x 8..40 and y 0..32.
        canvas.Translate(dirtyRect.Center.X - 12 * unit, dirtyRect.Center.Y - 12 * unit);
        canvas.Scale(unit, unit);
        canvas.StrokeColor = IconColor;
        canvas.StrokeSize = (float)LineWidth;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;
        // Starts each icon with a transparent fill, so any case that fills must set FillColor
        // itself; the closing RestoreState undoes any colour a case leaves behind.
        canvas.FillColor = Colors.Transparent;

        if (IsNavigationIcon)
        {
            // Each rectangle is the extent the matching case draws in grid units, e.g. Home spans
            // x 2..22 and y 3..21, and Help reaches y 23 with its bubble tail. Icons not listed
            // assume the box (2, 2, 20, 20).
            var bounds = Icon switch
            {
                ThinIcon.Home => new RectF(2, 3, 20, 18),
                ThinIcon.Mail => new RectF(3, 5, 18, 14),
                ThinIcon.Calendar => new RectF(3, 3, 18, 18),
                ThinIcon.Document => new RectF(4, 2, 16, 20),
                ThinIcon.Settings or ThinIcon.Sliders => new RectF(3, 4, 18, 16),
                ThinIcon.Assistant => new RectF(2, 4, 20, 16),
                ThinIcon.Help => new RectF(2, 2, 20, 21),
                _ => new RectF(2, 2, 20, 20)
            };
            // Scale that stretches the longer side of the bounds to 20 units: Mail (18 wide) gets
            // about 1.111, Document (20 tall) gets 1, and Help (21 tall) shrinks to about 0.952.
            var navScale = 20 / Math.Max(bounds.Width, bounds.Height);
            // Transforms apply to points in reverse order, so each point first moves by minus the
            // bounds centre, is then scaled, and finally moves to (12, 12). Help's centre (12,
            // 12.5) thus lands on the grid centre.
            canvas.Translate(12, 12);
            canvas.Scale(navScale, navScale);
            canvas.Translate(-bounds.Center.X, -bounds.Center.Y);
            // Divides out the extra scale so navigation icons keep the same visible stroke width
            // as the others.
            canvas.StrokeSize = (float)LineWidth / navScale;
        }

        // An Icon value with no case draws nothing, but the state saved above is still restored.
        switch (Icon)
        {
            // A closed outline of four cubic curves from the bottom tip (12, 20) round both lobes,
            // which meet at (12, 7).
            case ThinIcon.Heart:
                var heart = new PathF();
                heart.MoveTo(12, 20);
                heart.CurveTo(8, 17, 3, 13, 3, 8);
                heart.CurveTo(3, 3, 9, 2, 12, 7);
                heart.CurveTo(15, 2, 21, 3, 21, 8);
                heart.CurveTo(21, 13, 16, 17, 12, 20);
                heart.Close();
                canvas.DrawPath(heart);
                break;
            case ThinIcon.Info:
                canvas.DrawCircle(12, 12, 9);
                Line(canvas, 12, 11, 12, 17);
                // The dot is filled, so the fill colour is switched here; the closing RestoreState
                // resets it.
                canvas.FillColor = IconColor;
                canvas.FillCircle(12, 7.5f, .9f);
                break;
            case ThinIcon.Subscription:
                canvas.DrawRoundedRectangle(3, 5, 18, 14, 3);
                Line(canvas, 3, 10, 21, 10);
                Line(canvas, 7, 15, 11, 15);
                break;
            case ThinIcon.Phone:
                canvas.DrawRoundedRectangle(7, 2, 10, 20, 2);
                Line(canvas, 10, 5, 14, 5);
                Line(canvas, 11, 19, 13, 19);
                break;
            case ThinIcon.Tablet:
                canvas.DrawRoundedRectangle(3, 4, 18, 16, 2);
                canvas.DrawCircle(18, 12, .8f);
                break;
            // The two crossing strokes of the right-hand glyph are separate subpaths in one PathF,
            // started by the second MoveTo, so they are not joined.
            case ThinIcon.Translate:
                Polyline(canvas, (2.5f, 19), (7.5f, 5), (12.5f, 19));
                Line(canvas, 4.5f, 14, 10.5f, 14);
                Line(canvas, 13.5f, 8, 21.5f, 8);
                Line(canvas, 17.5f, 4.5f, 17.5f, 10.5f);
                var translate = new PathF();
                translate.MoveTo(14.5f, 11);
                translate.CurveTo(15.5f, 15, 18.5f, 18, 22, 19.5f);
                translate.MoveTo(21, 11);
                translate.CurveTo(20, 15, 17, 18, 13.5f, 19.5f);
                canvas.DrawPath(translate);
                break;
            // The control points at x = 0 and x = 25 lie outside the grid, but the curves do not:
            // the right bulge peaks at x = 0.125*18 + 0.75*25 + 0.125*18 = 23.25, and the left one
            // bottoms out at 1.5.
            case ThinIcon.Cloud:
                var cloud = new PathF();
                cloud.MoveTo(6, 19);
                cloud.CurveTo(0, 19, 0, 11, 6, 11);
                cloud.CurveTo(5, 2, 18, 2, 18, 10);
                cloud.CurveTo(25, 10, 25, 19, 18, 19);
                cloud.Close();
                canvas.DrawPath(cloud);
                break;
            case ThinIcon.Play:
                // Polyline never closes a path, so closed shapes such as this triangle repeat
                // their first point at the end.
                Polyline(canvas, (8, 4), (20, 12), (8, 20), (8, 4));
                break;
            case ThinIcon.Pause:
                Line(canvas, 8, 5, 8, 19);
                Line(canvas, 16, 5, 16, 19);
                break;
            // A closed body made from straight ear lines, a quadratic brow and cubic cheeks,
            // followed by two eye circles and a beak polyline.
            case ThinIcon.Owl:
                var owl = new PathF();
                owl.MoveTo(4, 3);
                owl.LineTo(8, 5);
                owl.QuadTo(12, 3.5f, 16, 5);
                owl.LineTo(20, 3);
                owl.LineTo(19, 8);
                owl.CurveTo(23, 15, 18, 19, 12, 22);
                owl.CurveTo(6, 19, 1, 15, 5, 8);
                owl.Close();
                canvas.DrawPath(owl);
                canvas.DrawCircle(8, 11, 2);
                canvas.DrawCircle(16, 11, 2);
                Polyline(canvas, (11, 15), (12, 17), (13, 15));
                break;
            // The body is closed, while the clapper and the two side arcs each get their own open
            // PathF so that they are not joined to it or to each other.
            case ThinIcon.Bell:
                var bell = new PathF();
                bell.MoveTo(5, 18);
                bell.QuadTo(7, 15, 7, 11);
                bell.CurveTo(7, 4, 17, 4, 17, 11);
                bell.QuadTo(17, 15, 19, 18);
                bell.Close();
                canvas.DrawPath(bell);
                Line(canvas, 12, 3, 12, 5);
                var bellClapper = new PathF();
                bellClapper.MoveTo(10, 20);
                bellClapper.QuadTo(12, 23, 14, 20);
                canvas.DrawPath(bellClapper);
                var bellLeft = new PathF();
                bellLeft.MoveTo(4, 6);
                bellLeft.QuadTo(2, 8, 2, 10);
                canvas.DrawPath(bellLeft);
                var bellRight = new PathF();
                bellRight.MoveTo(20, 6);
                bellRight.QuadTo(22, 8, 22, 10);
                canvas.DrawPath(bellRight);
                break;
            case ThinIcon.Beep:
                // A speaker outline that returns to (3, 9) to close it, followed by a single
                // quadratic arc for the sound wave.
                Polyline(canvas, (3, 9), (7, 9), (12, 5), (12, 19), (7, 15), (3, 15), (3, 9));
                var waves = new PathF();
                waves.MoveTo(16, 8);
                waves.QuadTo(21, 12, 16, 16);
                canvas.DrawPath(waves);
                break;
            // The bubble tail drops to y = 23, below the usual grid range, which is why the Help
            // navigation bounds are 21 units tall.
            case ThinIcon.Help:
                var bubble = new PathF();
                bubble.MoveTo(6, 2);
                bubble.LineTo(18, 2);
                bubble.QuadTo(22, 2, 22, 6);
                bubble.LineTo(22, 15);
                bubble.QuadTo(22, 19, 18, 19);
                bubble.LineTo(11, 19);
                bubble.LineTo(5, 23);
                bubble.LineTo(5, 19);
                bubble.QuadTo(2, 19, 2, 15);
                bubble.LineTo(2, 6);
                bubble.QuadTo(2, 2, 6, 2);
                bubble.Close();
                canvas.DrawPath(bubble);
                // A fixed stroke width for the inner detail that ignores LineWidth and, in
                // navigation mode, the navScale correction; it holds until the final RestoreState.
                canvas.StrokeSize = 1.2f;
                Polyline(canvas, (4, 10), (6, 6), (8, 7), (6, 12), (4, 10));
                Polyline(canvas, (16, 7), (18, 6), (20, 10), (18, 12), (16, 7));
                var helpHead = new PathF();
                helpHead.MoveTo(8, 8);
                helpHead.LineTo(10, 8);
                helpHead.LineTo(11, 7.5f);
                helpHead.QuadTo(12, 7, 13, 8);
                helpHead.LineTo(16, 8.5f);
                canvas.DrawPath(helpHead);
                var helpArm = new PathF();
                helpArm.MoveTo(11, 8);
                helpArm.LineTo(9, 10);
                helpArm.QuadTo(8.5f, 11.5f, 10, 11);
                helpArm.LineTo(12, 10);
                helpArm.LineTo(16, 13);
                helpArm.QuadTo(17, 14, 15.5f, 14.5f);
                helpArm.LineTo(12.5f, 16);
                helpArm.QuadTo(11.5f, 16.5f, 10.5f, 15.5f);
                helpArm.LineTo(6.5f, 11.5f);
                canvas.DrawPath(helpArm);
                Line(canvas, 17.5f, 11.5f, 16, 13);
                Line(canvas, 12.5f, 12.8f, 14.5f, 14.8f);
                Line(canvas, 10.5f, 13.5f, 12.5f, 15.5f);
                break;
            // Two cubic curves meet at the eye corners (2, 12) and (22, 12), so the outline needs
            // no Close.
            case ThinIcon.Eye:
                var eye = new PathF();
                eye.MoveTo(2, 12);
                eye.CurveTo(7, 3, 17, 3, 22, 12);
                eye.CurveTo(17, 21, 7, 21, 2, 12);
                canvas.DrawPath(eye);
                canvas.DrawCircle(12, 12, 3);
                break;
            case ThinIcon.Home:
                Polyline(canvas, (2, 11), (12, 3), (22, 11));
                Polyline(canvas, (5, 9), (5, 21), (10, 21), (10, 15), (14, 15), (14, 21), (19, 21), (19, 9));
                break;
            // The shackle is an open path whose legs end at y = 10, where the body rectangle
            // begins.
            case ThinIcon.Lock:
                var shackle = new PathF();
                shackle.MoveTo(7, 10);
                shackle.LineTo(7, 7);
                shackle.CurveTo(7, 1, 17, 1, 17, 7);
                shackle.LineTo(17, 10);
                canvas.DrawPath(shackle);
                canvas.DrawRoundedRectangle(5, 10, 14, 11, 2f);
                Line(canvas, 12, 15, 12, 18);
                break;
            case ThinIcon.DragHandle:
                // Six filled circles of radius 1.5 in two columns (x 8 and 16) and three rows (y
                // 5, 12 and 19).
                canvas.FillColor = IconColor;
                foreach (var x in new[] { 8f, 16f })
                    foreach (var y in new[] { 5f, 12f, 19f })
                        canvas.FillCircle(x, y, 1.5f);
                break;
            case ThinIcon.Clock:
                canvas.DrawCircle(12, 12, 9);
                Polyline(canvas, (12, 6), (12, 12), (17, 12));
                break;
            case ThinIcon.Globe:
                canvas.DrawCircle(12, 12, 9);
                // An ellipse 8 wide and centred on x = 12 serves as the meridian inside the
                // radius-9 outline.
                canvas.DrawEllipse(8, 3, 8, 18);
                Line(canvas, 3, 9, 21, 9);
                Line(canvas, 3, 15, 21, 15);
                break;
            case ThinIcon.Shield:
                // A straight-edged polygon, unlike the curved outline shared by ShieldCheck and
                // ShieldBug.
                Polyline(canvas, (12, 2), (21, 6), (20, 15), (17, 19), (12, 22), (7, 19), (4, 15), (3, 6), (12, 2));
                break;
            case ThinIcon.ShieldCheck:
                var shield = new PathF();
                shield.MoveTo(12, 2);
                shield.LineTo(21, 6);
                // Two cubic sides meet at the bottom point (12, 22); ShieldBug repeats this same
                // outline.
                shield.CurveTo(21, 14, 19, 19, 12, 22);
                shield.CurveTo(5, 19, 3, 14, 3, 6);
                shield.Close();
                canvas.DrawPath(shield);
                Polyline(canvas, (8, 12), (11, 15), (16, 9));
                break;
            case ThinIcon.ShieldBug:
                var shieldBug = new PathF();
                shieldBug.MoveTo(12, 2);
                shieldBug.LineTo(21, 6);
                shieldBug.CurveTo(21, 14, 19, 19, 12, 22);
                shieldBug.CurveTo(5, 19, 3, 14, 3, 6);
                shieldBug.Close();
                canvas.DrawPath(shieldBug);
                canvas.DrawCircle(12, 8, 1.8f);
                canvas.DrawRoundedRectangle(9.5f, 10, 5, 7, 2.2f);
                Line(canvas, 10.5f, 6.5f, 9, 5);
                Line(canvas, 13.5f, 6.5f, 15, 5);
                Line(canvas, 9.5f, 11.5f, 7, 10);
                Line(canvas, 9.5f, 14, 7, 14);
                Line(canvas, 14.5f, 11.5f, 17, 10);
                Line(canvas, 14.5f, 14, 17, 14);
                Line(canvas, 12, 10, 12, 17);
                break;
            case ThinIcon.Telegram:
                var telegram = new PathF();
                telegram.MoveTo(21.5f, 3);
                telegram.LineTo(18, 21);
                telegram.LineTo(12, 16.5f);
                telegram.LineTo(8.5f, 20);
                telegram.LineTo(9, 13.5f);
                telegram.LineTo(17, 6.5f);
                telegram.LineTo(6.5f, 12);
                telegram.LineTo(2, 10.5f);
                telegram.Close();
                // Filled instead of stroked, so LineWidth has no visible effect on this icon.
                canvas.FillColor = IconColor;
                canvas.FillPath(telegram);
                break;
            case ThinIcon.Assistant:
                Polyline(canvas, (2f, 20f), (7.5f, 4f), (13f, 20f));
                // The crossbar endpoints lie on the letter's legs at y = 14: the left leg runs
                // from (2, 20) to (7.5, 4), so t = 6/16 = 0.375 gives x = 2 + 5.5*0.375 = 4.0625,
                // and the mirror point is 13 - 2.0625 = 10.9375.
                Line(canvas, 4.0625f, 14f, 10.9375f, 14f);
                Line(canvas, 16f, 4f, 22f, 4f);
                Line(canvas, 19f, 4f, 19f, 20f);
                Line(canvas, 16f, 20f, 22f, 20f);
                break;
            case ThinIcon.LegalTerms:
                // The page outline repeats its first point to close, and the second polyline draws
                // the folded corner; LegalConsent reuses both.
                Polyline(canvas, (5f, 2f), (15f, 2f), (20f, 7f), (20f, 22f), (5f, 22f), (5f, 2f));
                Polyline(canvas, (15f, 2f), (15f, 7f), (20f, 7f));
                Line(canvas, 8f, 11f, 16f, 11f);
                Line(canvas, 8f, 14f, 14f, 14f);
                var termsSignature = new PathF();
                termsSignature.MoveTo(8f, 19f);
                termsSignature.CurveTo(9f, 15f, 10f, 21f, 12f, 17f);
                termsSignature.CurveTo(13f, 15f, 13f, 20f, 16f, 18f);
                canvas.DrawPath(termsSignature);
                break;
            case ThinIcon.LegalPrivacy:
                canvas.DrawRoundedRectangle(3f, 4f, 18f, 16f, 2f);
                Line(canvas, 7f, 8f, 12f, 8f);
                Line(canvas, 7f, 12f, 11f, 12f);
                Line(canvas, 7f, 16f, 10f, 16f);
                var privacyShield = new PathF();
                privacyShield.MoveTo(16f, 10f);
                privacyShield.LineTo(20f, 12f);
                privacyShield.CurveTo(20f, 16f, 19f, 18f, 16f, 20f);
                privacyShield.CurveTo(13f, 18f, 12f, 16f, 12f, 12f);
                privacyShield.Close();
                canvas.DrawPath(privacyShield);
                break;
            case ThinIcon.LegalConsent:
                Polyline(canvas, (5f, 2f), (15f, 2f), (20f, 7f), (20f, 22f), (5f, 22f), (5f, 2f));
                Polyline(canvas, (15f, 2f), (15f, 7f), (20f, 7f));
                canvas.DrawRoundedRectangle(8f, 11f, 8f, 8f, 1.5f);
                Polyline(canvas, (9.5f, 15f), (11.5f, 17f), (15f, 13f));
                break;
            case ThinIcon.LegalDataMap:
                canvas.DrawCircle(5f, 12f, 2.5f);
                canvas.DrawCircle(19f, 5f, 2.5f);
                canvas.DrawCircle(19f, 12f, 2.5f);
                canvas.DrawCircle(19f, 19f, 2.5f);
                // Connectors start and stop at the circle edges: 7.5 is 5 + 2.5 and 16.5 is 19 -
                // 2.5.
                Line(canvas, 7.5f, 12f, 11f, 12f);
                Line(canvas, 11f, 5f, 11f, 19f);
                Line(canvas, 11f, 5f, 16.5f, 5f);
                Line(canvas, 11f, 12f, 16.5f, 12f);
                Line(canvas, 11f, 19f, 16.5f, 19f);
                break;
            case ThinIcon.LegalAccountDeletion:
                // The head is a 7-unit ellipse, the shoulders an open curve, and the circle with
                // one horizontal bar sits at the lower right.
                canvas.DrawEllipse(4f, 3f, 7f, 7f);
                var deletionPerson = new PathF();
                deletionPerson.MoveTo(2f, 18f);
                deletionPerson.CurveTo(2.5f, 13.5f, 5f, 12f, 8f, 12f);
                deletionPerson.CurveTo(11f, 12f, 13f, 13.5f, 13.5f, 16f);
                canvas.DrawPath(deletionPerson);
                canvas.DrawCircle(18f, 17f, 4.5f);
                Line(canvas, 15.5f, 17f, 20.5f, 17f);
                break;
            case ThinIcon.LegalOperator:
                canvas.DrawRoundedRectangle(2f, 4f, 20f, 16f, 2f);
                canvas.DrawCircle(7f, 9f, 2.2f);
                var operatorPerson = new PathF();
                operatorPerson.MoveTo(3.8f, 15f);
                operatorPerson.CurveTo(4f, 12.5f, 5.2f, 12f, 7f, 12f);
                operatorPerson.CurveTo(8.8f, 12f, 10f, 12.5f, 10.2f, 15f);
                canvas.DrawPath(operatorPerson);
                Line(canvas, 13f, 8f, 19f, 8f);
                Line(canvas, 13f, 12f, 19f, 12f);
                Line(canvas, 13f, 16f, 17f, 16f);
                break;
            case ThinIcon.LegalDataGuide:
                // Despite its name, this PathF holds both pages: two closed subpaths, the second
                // started by another MoveTo, drawn with one call.
                var disclosureLeft = new PathF();
                disclosureLeft.MoveTo(2f, 5f);
                disclosureLeft.QuadTo(7f, 4f, 11f, 7f);
                disclosureLeft.LineTo(11f, 20f);
                disclosureLeft.QuadTo(7f, 17f, 2f, 18f);
                disclosureLeft.Close();
                disclosureLeft.MoveTo(22f, 5f);
                disclosureLeft.QuadTo(17f, 4f, 13f, 7f);
                disclosureLeft.LineTo(13f, 20f);
                disclosureLeft.QuadTo(17f, 17f, 22f, 18f);
                disclosureLeft.Close();
                canvas.DrawPath(disclosureLeft);
                canvas.DrawCircle(18f, 9f, 2.5f);
                // A segment only 0.1 long; with round caps it shows as a dot of stroke width above
                // the line below it.
                Line(canvas, 18f, 8.5f, 18f, 8.6f);
                Line(canvas, 18f, 10.5f, 18f, 13f);
                break;
            case ThinIcon.Document:
                // The outline starts at (6, 2) and returns there, within the (4, 2, 16, 20)
                // navigation bounds.
                Polyline(canvas, (6, 2), (14, 2), (20, 8), (20, 22), (4, 22), (4, 2), (6, 2));
                Polyline(canvas, (14, 2), (14, 8), (20, 8));
                Line(canvas, 8, 13, 16, 13);
                Line(canvas, 8, 17, 16, 17);
                break;
            case ThinIcon.ExternalLink:
                // An open box with a gap at the top right, where the diagonal and its arrowhead
                // leave it.
                Polyline(canvas, (11, 4), (4, 4), (4, 20), (20, 20), (20, 13));
                Line(canvas, 10, 14, 20, 4);
                Polyline(canvas, (14, 4), (20, 4), (20, 10));
                break;
            case ThinIcon.Download:
                // The shaft ends at y = 15, the tip of the arrowhead, and the open tray polyline
                // sits underneath.
                Line(canvas, 12, 3, 12, 15);
                Polyline(canvas, (7, 10), (12, 15), (17, 10));
                Polyline(canvas, (4, 16), (4, 21), (20, 21), (20, 16));
                break;
            case ThinIcon.Expand:
                // Top-left corner arrow
                Polyline(canvas, (9, 3), (3, 3), (3, 9));
                // Top-right corner arrow
                Polyline(canvas, (15, 3), (21, 3), (21, 9));
                // Bottom-left corner arrow
                Polyline(canvas, (3, 15), (3, 21), (9, 21));
                // Bottom-right corner arrow
                Polyline(canvas, (15, 21), (21, 21), (21, 15));
                break;
            case ThinIcon.FitWidth:
                // Two vertical bars at the grid edges, with a double-headed arrow between them.
                Line(canvas, 3, 4, 3, 20);
                Line(canvas, 21, 4, 21, 20);
                Line(canvas, 6, 12, 18, 12);
                Polyline(canvas, (9, 9), (6, 12), (9, 15));
                Polyline(canvas, (15, 9), (18, 12), (15, 15));
                break;
            case ThinIcon.TaskSquare:
                // Only the square; the Task case adds a tick to this same square.
                canvas.DrawRoundedRectangle(3, 3, 18, 18, 2);
                break;
            case ThinIcon.Edit:
                // The pencil outline repeats its first point to close, and the separate line marks
                // the end band.
                Polyline(canvas, (4, 16), (16, 4), (20, 8), (8, 20), (3, 21), (4, 16));
                Line(canvas, 13, 7, 17, 11);
                break;
            case ThinIcon.Check:
                Polyline(canvas, (5, 12), (10, 17), (20, 6));
                break;
            case ThinIcon.Monitor:
                canvas.DrawRoundedRectangle(3, 4, 18, 13, 1);
                Line(canvas, 12, 17, 12, 21);
                Line(canvas, 8, 21, 16, 21);
                break;
            case ThinIcon.Sun:
                canvas.DrawEllipse(7, 7, 10, 10);
                // Eight rays every 45 degrees, from radius 8 out to 11 around the radius-5 disc;
                // e.g. i = 2 gives 90 degrees and a ray from (12, 20) to (12, 23).
                for (var i = 0; i < 8; i++)
                {
                    var angle = i * MathF.PI / 4;
                    Line(canvas, 12 + 8 * MathF.Cos(angle), 12 + 8 * MathF.Sin(angle),
                        12 + 11 * MathF.Cos(angle), 12 + 11 * MathF.Sin(angle));
                }
                break;
            case ThinIcon.Moon:
                var moon = new PathF();
                moon.MoveTo(15, 3);
                moon.CurveTo(2, 0, 0, 20, 12, 21);
                moon.CurveTo(17, 22, 21, 18, 21, 15);
                // The third curve brings the path back to (15, 3), cutting the inner edge of the
                // crescent before Close.
                moon.CurveTo(10, 20, 6, 9, 15, 3);
                moon.Close();
                canvas.DrawPath(moon);
                break;
            case ThinIcon.ChevronDown:
                Polyline(canvas, (6, 9), (12, 15), (18, 9));
                break;
            case ThinIcon.Refresh:
                var refresh = new PathF();
                refresh.MoveTo(4, 10);
                refresh.CurveTo(5, 3, 15, 1, 20, 8);
                // A second MoveTo starts the lower arc as its own subpath, so the two arcs stay
                // apart, each with its own arrowhead polyline.
                refresh.MoveTo(20, 14);
                refresh.CurveTo(19, 21, 9, 23, 4, 16);
                canvas.DrawPath(refresh);
                Polyline(canvas, (20, 3), (20, 8), (15, 8));
                Polyline(canvas, (4, 21), (4, 16), (9, 16));
                break;
            case ThinIcon.Palette:
                // One closed outline whose notch, the curves through (14, 16) and (18, 14), forms
                // the thumb hole, with three small ellipses as paint spots.
                var palette = new PathF();
                palette.MoveTo(12, 3);
                palette.CurveTo(6, 3, 3, 7, 3, 12);
                palette.CurveTo(3, 17, 7, 21, 12, 21);
                palette.CurveTo(16, 21, 15, 18, 14, 16);
                palette.CurveTo(13, 14, 16, 13, 18, 14);
                palette.CurveTo(23, 15, 22, 3, 12, 3);
                palette.Close();
                canvas.DrawPath(palette);
                canvas.DrawEllipse(6, 9, 2, 2);
                canvas.DrawEllipse(10, 6, 2, 2);
                canvas.DrawEllipse(15, 7, 2, 2);
                break;
            case ThinIcon.Windows:
                // Four closed quadrilaterals, each repeating its first point, with slightly
                // slanted outer edges.
                Polyline(canvas, (3, 6), (10, 5), (10, 11), (3, 11), (3, 6));
                Polyline(canvas, (13, 4.5f), (21, 3), (21, 11), (13, 11), (13, 4.5f));
                Polyline(canvas, (3, 14), (10, 14), (10, 20), (3, 19), (3, 14));
                Polyline(canvas, (13, 14), (21, 14), (21, 22), (13, 20.5f), (13, 14));
                break;
            case ThinIcon.Performance:
                // A circle with a needle from the centre towards the upper right and three short
                // tick marks at left, top and right.
                canvas.DrawEllipse(3, 3, 18, 18);
                Line(canvas, 12, 12, 17, 7);
                Line(canvas, 6, 12, 4, 12);
                Line(canvas, 12, 4, 12, 6);
                Line(canvas, 18, 12, 20, 12);
                break;
            case ThinIcon.Share:
                // Connectors end on the circle edges: (8.6, 10.5) lies sqrt(2.6^2 + 1.5^2), about
                // 3.0 units, from the node at (6, 12), which has radius 3.
                canvas.DrawLine(8.6f, 10.5f, 15.4f, 6.5f);
                canvas.DrawLine(8.6f, 13.5f, 15.4f, 17.5f);
                canvas.DrawCircle(6, 12, 3);
                canvas.DrawCircle(18, 5, 3);
                canvas.DrawCircle(18, 19, 3);
                break;
            case ThinIcon.WindowClose:
                // A window frame with a title-bar line at y = 10 and a small cross in its top
                // right corner.
                canvas.DrawRoundedRectangle(3, 3, 18, 18, 2);
                Line(canvas, 3, 10, 21, 10);
                Line(canvas, 15.5f, 5, 18.5f, 8);
                Line(canvas, 18.5f, 5, 15.5f, 8);
                break;
            case ThinIcon.Close:
                // Two crossing diagonals; like Menu and ChevronDown, this icon is drawn at most 18
                // pixels wide.
                Line(canvas, 6, 6, 18, 18);
                Line(canvas, 18, 6, 6, 18);
                break;
            case ThinIcon.Contrast:
                // Vertical lines of falling height fill the right half of the circle as hatching.
                canvas.DrawEllipse(4, 4, 16, 16);
                Line(canvas, 12, 4, 12, 20);
                Line(canvas, 15, 6, 15, 18);
                Line(canvas, 18, 9, 18, 15);
                break;
            case ThinIcon.Menu:
                // Filled 2-unit bars instead of strokes, so LineWidth does not change their
                // thickness; the fill is reset to transparent afterwards.
                canvas.FillColor = IconColor;
                canvas.FillRectangle(4, 5, 16, 2);
                canvas.FillRectangle(4, 11, 16, 2);
                canvas.FillRectangle(4, 17, 16, 2);
                canvas.FillColor = Colors.Transparent;
                break;
            case ThinIcon.Search:
                // The lens is a 14-unit ellipse; the handle starts at (16, 16), close to the lens
                // edge.
                canvas.DrawEllipse(4, 4, 14, 14);
                Line(canvas, 16, 16, 20, 20);
                break;
            case ThinIcon.Back:
                Polyline(canvas, (12, 5), (5, 12), (12, 19));
                Line(canvas, 5, 12, 19, 12);
                break;
            case ThinIcon.Mail:
                canvas.DrawRoundedRectangle(3, 5, 18, 14, 2);
                Polyline(canvas, (3, 7), (12, 13), (21, 7));
                break;
            case ThinIcon.Calendar:
                canvas.DrawRoundedRectangle(3, 5, 18, 16, 2);
                Line(canvas, 8, 3, 8, 7);
                Line(canvas, 16, 3, 16, 7);
                Line(canvas, 3, 10, 21, 10);
                break;
            case ThinIcon.More:
                // Three filled dots of radius 1; Dot resets the fill each time.
                Dot(canvas, 5, 12, 1, IconColor);
                Dot(canvas, 12, 12, 1, IconColor);
                Dot(canvas, 19, 12, 1, IconColor);
                break;
            case ThinIcon.Sent:
                // After returning to (22, 2) the polyline goes on to (11, 13), so the inner fold
                // is drawn in the same stroke.
                Polyline(canvas, (22, 2), (15, 22), (11, 13), (2, 9), (22, 2), (11, 13));
                break;
            case ThinIcon.SendMail:
                canvas.DrawRoundedRectangle(7, 5, 16, 13, 2);
                Polyline(canvas, (8, 7), (15, 12), (22, 7));
                // The speed lines reach x = 0 and x = 1, the left edge of the grid, where their
                // round caps can reach past it.
                Line(canvas, 1, 8, 4, 8);
                Line(canvas, 0, 12, 4, 12);
                Line(canvas, 2, 16, 4, 16);
                break;
            case ThinIcon.Spam:
                Polyline(canvas, (12, 2), (20, 5), (20, 13), (19, 17), (16, 20), (12, 22), (8, 20), (5, 17), (4, 13), (4, 5), (12, 2));
                Line(canvas, 12, 8, 12, 12);
                // A 0.01-long segment that round caps turn into a dot below the exclamation
                // stroke.
                Line(canvas, 12, 16, 12.01f, 16);
                break;
            case ThinIcon.RuleFolder:
                // An open folder outline with its right side stopping at y = 11 to leave room for
                // the two slider lines below; the knobs are filled.
                Polyline(canvas, (3, 19), (3, 6), (4, 4), (10, 4), (12, 6), (19, 6), (21, 8), (21, 11));
                Line(canvas, 3, 19, 12, 19);
                Line(canvas, 13, 15, 21, 15);
                Line(canvas, 13, 20, 21, 20);
                canvas.FillColor = IconColor;
                canvas.FillCircle(15, 15, 1.5f);
                canvas.FillCircle(19, 20, 1.5f);
                break;
            case ThinIcon.BottomPanel:
                // A panel split at y = 13, with three short dashes in the lower part.
                canvas.DrawRoundedRectangle(3, 4, 18, 16, 2);
                Line(canvas, 3, 13, 21, 13);
                Line(canvas, 6, 16.5f, 8, 16.5f);
                Line(canvas, 11, 16.5f, 13, 16.5f);
                Line(canvas, 16, 16.5f, 18, 16.5f);
                break;
            case ThinIcon.Settings:
            // Both values share one drawing; each line stops 2 units from its knob, e.g. 6 and 10
            // around the circle at x = 8 with radius 2.
            case ThinIcon.Sliders:
                Line(canvas, 3, 6, 6, 6);
                Line(canvas, 10, 6, 21, 6);
                canvas.DrawCircle(8, 6, 2);
                Line(canvas, 3, 12, 14, 12);
                Line(canvas, 18, 12, 21, 12);
                canvas.DrawCircle(16, 12, 2);
                Line(canvas, 3, 18, 8, 18);
                Line(canvas, 12, 18, 21, 18);
                canvas.DrawCircle(10, 18, 2);
                break;
            case ThinIcon.Eraser:
                // The eraser body is closed by repeating (2, 14); the inner line marks the band
                // and the bottom line the surface.
                Polyline(canvas, (2, 14), (13, 3), (20, 10), (10, 20), (8, 20), (2, 14));
                Line(canvas, 7, 9, 14, 16);
                Line(canvas, 13, 21, 22, 21);
                break;
            case ThinIcon.Delete:
                // The lid line, the handle polyline and the open-topped bin are separate strokes.
                Line(canvas, 3, 6, 21, 6);
                Polyline(canvas, (8, 6), (8, 4), (16, 4), (16, 6));
                Polyline(canvas, (5, 6), (6, 21), (18, 21), (19, 6));
                Line(canvas, 10, 11, 10, 17);
                Line(canvas, 14, 11, 14, 17);
                break;
            case ThinIcon.Add:
                Line(canvas, 12, 5, 12, 19);
                Line(canvas, 5, 12, 19, 12);
                break;
            case ThinIcon.ChevronLeft:
                // The two chevrons mirror each other around x = 12, both spanning y 6 to 18.
                Polyline(canvas, (15, 6), (9, 12), (15, 18));
                break;
            case ThinIcon.ChevronRight:
                Polyline(canvas, (9, 6), (15, 12), (9, 18));
                break;
            case ThinIcon.Task:
                // Uses the TaskSquare box with a tick inside it.
                canvas.DrawRoundedRectangle(3, 3, 18, 18, 2);
                Polyline(canvas, (8, 12), (11, 15), (16, 9));
                break;
            case ThinIcon.Attachment:
                // A single open path that spirals inwards for the paperclip, ending at (15.7, 6.1)
                // without Close.
                var attachment = new PathF();
                attachment.MoveTo(21.4f, 11.6f);
                attachment.CurveTo(19, 14, 15, 18, 12.5f, 20.5f);
                attachment.CurveTo(10.2f, 22.8f, 6.3f, 22.8f, 4f, 20.5f);
                attachment.CurveTo(1.7f, 18.2f, 1.7f, 14.3f, 4f, 12f);
                attachment.LineTo(13.4f, 2.6f);
                attachment.CurveTo(15f, 1f, 17.5f, 1f, 19.1f, 2.6f);
                attachment.CurveTo(20.7f, 4.2f, 20.7f, 6.7f, 19.1f, 8.3f);
                attachment.LineTo(9.7f, 17.7f);
                attachment.CurveTo(8.9f, 18.5f, 7.7f, 18.5f, 6.9f, 17.7f);
                attachment.CurveTo(6.1f, 16.9f, 6.1f, 15.7f, 6.9f, 14.9f);
                attachment.LineTo(15.7f, 6.1f);
                canvas.DrawPath(attachment);
                break;
            case ThinIcon.User:
                // The head is an 8-unit ellipse; the shoulders are an open curve from (4, 21) to
                // (20, 21).
                canvas.DrawEllipse(8, 4, 8, 8);
                var person = new PathF();
                person.MoveTo(4, 21);
                person.CurveTo(4.5f, 16.5f, 7.5f, 14, 12, 14);
                person.CurveTo(16.5f, 14, 19.5f, 16.5f, 20, 21);
                canvas.DrawPath(person);
                break;
        }

        // Pairs with the SaveState made before the transforms, undoing the translate and scale,
        // the stroke settings and any stroke or fill a case changed.
        canvas.RestoreState();
    }

    /// <summary>
    /// Keeps each case's shape calls short; it only forwards to DrawLine.
    /// </summary>
    private static void Line(ICanvas canvas, float x1, float y1, float x2, float y2) =>
        canvas.DrawLine(x1, y1, x2, y2);

    /// <summary>
    /// Builds one open path through the points in order; fewer than two points draw nothing, and
    /// closed shapes must repeat their first point.
    /// </summary>
    private static void Polyline(ICanvas canvas, params (float X, float Y)[] points)
    {
        if (points.Length < 2)
            return;
        var path = new PathF();
        path.MoveTo(points[0].X, points[0].Y);
        foreach (var point in points.Skip(1))
            path.LineTo(point.X, point.Y);
        canvas.DrawPath(path);
    }

    /// <summary>
    /// Fills the circle through its bounding box: centre (5, 12) with radius 1 gives the box (4,
    /// 11, 2, 2). The fill is reset to transparent afterwards so that later shapes are not filled.
    /// </summary>
    private static void Dot(ICanvas canvas, float x, float y, float radius, Color color)
    {
        canvas.FillColor = color;
        canvas.FillEllipse(x - radius, y - radius, radius * 2, radius * 2);
        canvas.FillColor = Colors.Transparent;
    }
}
