namespace VelriLia.Views;

internal static class ViewExtensions
{
    /// <summary>Applies a setting to a view built inline and returns the same view.</summary>
    public static T With<T>(this T view, Action<T> configure) where T : View
    {
        configure(view);
        return view;
    }
}
