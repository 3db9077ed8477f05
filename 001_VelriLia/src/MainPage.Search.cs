/*
 * Search actions of the main page: a backend search just applies the current search, and hiding
 * clears it along with its status.
 */
using VelriLia.ViewModels;

namespace VelriLia;

public partial class MainPage
{
    private async Task StartBackendSearchAsync() => await ApplySearchAsync();

    private void HideSearchResult()
    {
        if (BindingContext is InboxViewModel inbox) inbox.ClearSearch();
        SearchStatus.IsVisible = SearchStatusLabel.IsVisible = false;
    }
}
