/*
 * A loading screen with a logo centred on a ring that rotates. The ring spins only while the view
 * is both loaded and visible. ApplyState re-evaluates this on Loaded, Unloaded and every IsVisible
 * change. Compact mode leaves out the page surface and the title, leaving the ring and message.
 */
using Microsoft.Maui.Graphics;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class StartupLoadingView : ContentView
{
    public StartupLoadingView(string? message = null, bool compact = false)
    {
        message ??= L.Get("S0438");
        if (!compact)
            DocumentUi.Surface(this);
        // The ring and the 80-unit logo share one 144 by 144 grid cell, so the logo sits inside
        // the ring.
        GraphicsView ring = new() { Drawable = new LoadingRing(), WidthRequest = 144, HeightRequest = 144 };
        Grid stage = new()
        {
            WidthRequest = 144,
            HeightRequest = 144,
            HorizontalOptions = LayoutOptions.Center,
            Children = { ring, new Image { Source = "sovalogo.png", WidthRequest = 80, HeightRequest = 80,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center } }
        };
        var content = new VerticalStackLayout { Spacing = 18, VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center, Padding = 24, Children = { stage } };
        var title = DocumentUi.Text("VelriLia", 22, true, false);
        title.HorizontalTextAlignment = TextAlignment.Center;
        var label = DocumentUi.Text(message, 13);
        label.HorizontalTextAlignment = TextAlignment.Center;
        if (!compact)
            content.Add(title);
        content.Add(label);
        Content = content;
        bool loaded = false;
        void ApplyState()
        {
            // The animation is aborted first so a restart never stacks a second copy and a hidden
            // or unloaded view stops at once.
            ring.AbortAnimation("StartupRing");
            // One turn takes 1200 ms, with a 16 ms frame rate. The repeat callback keeps looping
            // only while loaded and visible are still true.
            if (loaded && IsVisible)
                new Animation(value => ring.Rotation = value, 0, 360).Commit(ring, "StartupRing", 16, 1200,
                    Easing.Linear, null, () => loaded && IsVisible);
        }
        Loaded += (_, _) => { loaded = true; ApplyState(); };
        Unloaded += (_, _) => { loaded = false; ApplyState(); };
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(IsVisible)) ApplyState();
        };
    }

    /// <summary>Closes the loading screen: hiding it stops the ring and lets input reach the page beneath.</summary>
    public void Finish()
    {
        IsVisible = false;
        InputTransparent = true;
    }

    /// <summary>
    /// Draws a dim full circle and a bright 85-degree arc. Because the whole GraphicsView is
    /// rotated, the arc appears to travel around the circle. The 5-unit inset keeps the strokes
    /// inside the bounds.
    /// </summary>
    private sealed class LoadingRing : IDrawable
    {
        public void Draw(ICanvas canvas, RectF rect)
        {
            canvas.StrokeSize = 2;
            canvas.StrokeColor = Color.FromArgb("#526772");
            canvas.DrawEllipse(5, 5, rect.Width - 10, rect.Height - 10);
            canvas.StrokeSize = 3;
            canvas.StrokeColor = Color.FromArgb("#00CAE4");
            canvas.DrawArc(5, 5, rect.Width - 10, rect.Height - 10, 0, 85, false, false);
        }
    }
}
