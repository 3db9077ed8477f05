/*
 * Runs an async action and, if it is still running after 200 ms with no app dialog open, covers
 * the current page's root grid with a loading overlay and disables the grid's existing children.
 * The overlay is skipped if the window or AppLock.BackgroundVersion changed, or if the page is not
 * a ContentPage whose content is a Grid. Cleanup cancels the overlay task, waits for it, removes
 * the overlay, and restores each child's former IsEnabled.
 */
using System.Linq;
using Microsoft.Maui.Graphics;
using VelriLia.Services;
namespace VelriLia.Views;

static class UserActionLoading
{
    public static async Task RunAsync(VisualElement source,Func<Task>action)
    {
        var window=source.Window;var version=AppLock.BackgroundVersion;
        using var done=new CancellationTokenSource();
        Grid? root=null,overlay=null;var disabled=new List<(VisualElement view,bool enabled)>();
        Task show=ShowAsync();
        try{await action();}finally
        {
            // Waiting for show ensures no overlay or disabled entries appear after cleanup.
            done.Cancel();await show;
            if(overlay is not null){overlay.IsVisible=false;root?.Remove(overlay);}
            foreach(var(view,enabled) in disabled)view.IsEnabled=enabled;
        }
        async Task ShowAsync()
        {
            try{await Task.Delay(200,done.Token);while(AppDialogs.IsOpen)await Task.Delay(100,done.Token);}catch(OperationCanceledException){return;}
            if(done.IsCancellationRequested||window is null||source.Window!=window||version!=AppLock.BackgroundVersion)return;
            var page=window.Page;
            // Takes the topmost modal, then unwraps NavigationPage and Shell to reach the visible
            // page.
            if(page?.Navigation.ModalStack.LastOrDefault() is{}modal)page=modal;
            if(page is NavigationPage n)page=n.CurrentPage;
            if(page is Shell s)page=s.CurrentPage;
            if(page is not ContentPage{Content:Grid r})return;
            root=r;overlay=new Grid{BackgroundColor=Color.FromArgb("#99070F16"),ZIndex=10000};
            var loading=DocumentUi.Card(new StartupLoadingView(L.Get("S1179"),true));
            loading.WidthRequest=224;loading.HorizontalOptions=loading.VerticalOptions=LayoutOptions.Center;
            overlay.Add(loading);SemanticProperties.SetDescription(overlay,L.Get("S0330"));
            // Saves each prior state, so restoring does not enable children that were already
            // disabled.
            foreach(var child in root.Children.OfType<VisualElement>()){disabled.Add((child,child.IsEnabled));child.IsEnabled=false;}
            // Math.Max(1, …) lets the overlay span a grid with no explicit rows or columns.
            Grid.SetRowSpan(overlay,Math.Max(1,root.RowDefinitions.Count));Grid.SetColumnSpan(overlay,Math.Max(1,root.ColumnDefinitions.Count));root.Add(overlay);
        }
    }
}
