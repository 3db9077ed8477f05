/*
 * A read-only modal page made of a fixed header and a scrollable body. The header has a back
 * button that pops the modal, next to a title. The body alternates bold headings with selectable
 * body text.
 */
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AuthorizationInfoPage: ContentPage
{
    public AuthorizationInfoPage()
    {
        Shell.SetNavBarIsVisible(this, false);
        DocumentUi.Surface(this);
        var close = DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await Navigation.PopModalAsync());
        // The back button gets a fixed 40-unit column, and the title takes the remaining width.
        var title = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnSpacing = 6, ColumnDefinitions = { new(40), new(GridLength.Star) } };
        title.Add(close); title.Add(DocumentUi.PageTitle(L.Get("S0119")), 1, 0);
        var content = new VerticalStackLayout { Padding = new Thickness(24, 12, 24, 24), Spacing = 18 };
        content.Add(DocumentUi.Text(L.Get("S0421"), 16, true));
        content.Add(DocumentUi.Text(L.Get("S1264"), 14, selectable: true));
        content.Add(DocumentUi.Text(L.Get("S1394"), 16, true));
        content.Add(DocumentUi.Text(L.Get("S0179"), 14, selectable: true));
        content.Add(DocumentUi.Text(L.Get("S0943"), 16, true));
        content.Add(DocumentUi.Text(L.Get("S0130"), 14, selectable: true));
        content.Add(DocumentUi.Text(L.Get("S0141"), 16, true));
        content.Add(DocumentUi.Text(L.Get("S1222"), 14, selectable: true));
        // The Auto row keeps the header in place while the Star row lets the text scroll, and the
        // width is capped at 460.
        var page = new Grid { MaximumWidthRequest = 460, HorizontalOptions = LayoutOptions.Start, RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) } };
        page.Add(title); page.Add(new ScrollView { Content = content }, 0, 1);
        Content = page;
    }
}
