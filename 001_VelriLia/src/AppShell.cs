using Microsoft.Maui.Controls;

namespace VelriLia;

/// <summary>The app's root: the main page, with detail pages pushed over it.</summary>
public class AppShell : NavigationPage
{
    public AppShell() : base(new MainPage())
    {
        // The main page draws its own header, so the navigation bar is hidden on it.
        SetHasNavigationBar(RootPage, false);
    }
}
