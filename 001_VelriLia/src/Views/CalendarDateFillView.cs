/*
 * Draws a day marker. When IsSelected is true it draws an outline, and inside it a rounded square
 * is split into equal vertical stripes, one for each color string in Colors. Each bindable
 * property redraws the view when it changes, and the view is input-transparent, so touches reach
 * the views beneath it.
 */
using Microsoft.Maui.Graphics;

namespace VelriLia.Views;

public sealed class CalendarDateFillView : GraphicsView, IDrawable
{
    public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(CalendarDateFillView), false, propertyChanged: (view, _, _) => ((CalendarDateFillView)view).Invalidate());
    public static readonly BindableProperty SelectionColorProperty = BindableProperty.Create(nameof(SelectionColor), typeof(Color), typeof(CalendarDateFillView), Color.FromArgb("#00D9F5"), propertyChanged: (view, _, _) => ((CalendarDateFillView)view).Invalidate());
    public static readonly BindableProperty ColorsProperty = BindableProperty.Create(nameof(Colors), typeof(IReadOnlyList<string>), typeof(CalendarDateFillView), null, propertyChanged: (view, _, _) => ((CalendarDateFillView)view).Invalidate());
    public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
    public Color SelectionColor { get => (Color)GetValue(SelectionColorProperty); set => SetValue(SelectionColorProperty, value); }
    public IReadOnlyList<string>? Colors { get => (IReadOnlyList<string>?)GetValue(ColorsProperty); set => SetValue(ColorsProperty, value); }
    public CalendarDateFillView() { Drawable = this; InputTransparent = true; }
    public void Draw(ICanvas canvas, RectF bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // The square is the largest one that fits in the bounds and is centered in them, and the
        // fill is inset 4 on each side. For example, bounds of 40x50 give a 40 square and a 32
        // inner fill.
        var size = MathF.Min(bounds.Width, bounds.Height); var circle = new RectF(bounds.Center.X - size / 2, bounds.Center.Y - size / 2, size, size); var inner = new RectF(circle.X + 4, circle.Y + 4, size - 8, size - 8);
        if (IsSelected) { canvas.StrokeColor = SelectionColor; canvas.StrokeSize = 1.5f; canvas.DrawRoundedRectangle(circle.X + 1, circle.Y + 1, size - 2, size - 2, 10); }
        var colors = Colors; if (colors is null || colors.Count == 0) return;
        canvas.SaveState(); var path = new PathF(); path.AppendRoundedRectangle(inner.X, inner.Y, inner.Width, inner.Height, 7); canvas.ClipPath(path);
        // Stripe i spans i/n to (i+1)/n of the inner width. With 3 colors over 30 units, the
        // stripes start at 0, 10 and 20. The extra half unit of width overlaps neighbouring
        // stripes so no seam shows between them.
        for (int i = 0; i < colors.Count; i++) { canvas.FillColor = Color.FromArgb(colors[i]); float left = inner.X + inner.Width * i / colors.Count, right = inner.X + inner.Width * (i + 1) / colors.Count; canvas.FillRectangle(left, inner.Y, right - left + .5f, inner.Height); }
        canvas.RestoreState();
    }
}
