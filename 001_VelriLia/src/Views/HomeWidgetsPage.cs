/*
 * Shows the saved home widgets and lets the user add mail or calendar widgets, open one in an
 * editor, delete one after confirming, or reorder them by drag and drop. HomeWidgetSettings is the
 * single source of truth: each action loads the list, changes it, saves it, and then calls Render.
 * Render rebuilds every row from the store rather than patching existing rows. The page renders
 * when it appears and when it is activated as an embedded page. A drag is tracked through one
 * field that is set when the drag starts and read by whichever row receives the drop.
 */
using VelriLia.Behaviors;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class HomeWidgetsPage : EmbeddedSettingsPage
{
    /// <summary>
    /// Holds the rendered widget rows; each Render clears and refills it.
    /// </summary>
    readonly VerticalStackLayout _rows = new() { Spacing = 0 };
    readonly IReadOnlyList<string> _accounts;
    /// <summary>
    /// Id of the widget being dragged from this page, or null when no such drag is in progress,
    /// which makes DragOver refuse the drop.
    /// </summary>
    string? _dragged;
    public HomeWidgetsPage(IReadOnlyList<string> accounts)
    {
        // Only handed on to each editor page that is opened.
        _accounts = accounts;
        DocumentUi.Surface(this, false);
        Microsoft.Maui.Controls.Shell.SetNavBarIsVisible(this, false);
        Microsoft.Maui.Controls.NavigationPage.SetHasNavigationBar(this, false);

        var header = new Grid
        {
            Padding = DocumentUi.PageHeaderPadding,
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new(new GridLength(40)),
                new(GridLength.Star)
            },
            ColumnSpacing = 6
        };
        RegisterHeader(header);
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await CloseSettingsAsync()));
        header.Add(DocumentUi.PageTitle(L.Get("S0219")), 1, 0);
        var content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 4, 16, 20),
            Spacing = 10
        };
        content.Add(DocumentUi.Text(L.Get("S1228"), 14, true));
        content.Add(DocumentUi.Card(_rows, new Thickness(8, 2)));
        content.Add(DocumentUi.Text(L.Get("S1092"), 12, muted: true));
        content.Add(DocumentUi.Text(L.Get("S0387"), 14, true));
        var add = new VerticalStackLayout{Spacing=0};
        // Exactly two widget types are offered, and the divider after the mail line separates
        // them.
        foreach (var type in new[]{"mail","calendar"})
        {
            var line=new Grid{Padding=new Thickness(12,6),ColumnDefinitions=new ColumnDefinitionCollection {new(new GridLength(24)), new(GridLength.Star), new(new GridLength(40))},ColumnSpacing=8,MinimumHeightRequest=48};
            line.Add(new ThinIconView{Icon=type=="mail"?ThinIcon.Mail:ThinIcon.Calendar,WidthRequest=20,HeightRequest=20,VerticalOptions=LayoutOptions.Center,IconColor=ThemeService.Muted});
            line.Add(DocumentUi.Text(type=="mail"?L.Get("S1233"):L.Get("S0564"), 14, false), 1, 0);
            // Opens the editor with a new widget that has only its Type set here.
            line.Add(DocumentUi.IconButton(ThinIcon.Add,L.Get("S0387"),()=>Edit(new HomeWidget{Type=type})), 2, 0);
            add.Add(line);
            if(type=="mail") add.Add(Divider());
        }
        content.Add(DocumentUi.Card(add));
        content.Add(DocumentUi.Text(L.Get("S1566"), 12, muted: true));
        var root = new Grid
        {
            MaximumWidthRequest=480,HorizontalOptions=LayoutOptions.Start,
            RowDefinitions = new RowDefinitionCollection
            {
                new(GridLength.Auto),
                new(GridLength.Star)
            }
        };
        root.Add(header);
        root.Add(new ScrollView { Content = content }, 0, 1);
        Content = root;
    }
    protected override void OnAppearing(){base.OnAppearing();Render();}
    internal override Task ActivateEmbeddedAsync(){Render();return Task.CompletedTask;}
    async void Edit(HomeWidget item)
    {
        // When not embedded, the call is ignored unless this page is the topmost modal, so a tap
        // made while another modal is open does nothing.
        if(!IsEmbedded&&ActiveNavigation.ModalStack.LastOrDefault()!=this) return;
        // The limit of 20 blocks only new widgets: an item whose Id is already saved can still be
        // edited when the list is full.
        if(HomeWidgetSettings.Load().Count>=20&&!HomeWidgetSettings.Load().Any(x=>x.Id==item.Id))
        {await AppDialogs.AlertAsync(DialogOwner,L.Get("S0219"),L.Get("S0647"),L.Get("S1226"));return;}
        await ActiveNavigation.PushModalAsync(new HomeWidgetEditorPage(item,_accounts)); Render();
    }
    internal static BoxView Divider()
    {
        var line=new BoxView{HeightRequest=1};
        // The first color is used in the light theme and the second in the dark theme.
        line.SetAppThemeColor(BoxView.ColorProperty,Color.FromArgb("#C6DCE8"),Color.FromArgb("#354B59"));
        return line;
    }
    void Render()
    {
        _rows.Clear();
        var items=HomeWidgetSettings.Load();
        // Shows placeholder text when the list is empty; the loop then adds no rows.
        if(items.Count==0) _rows.Add(DocumentUi.Text(L.Get("S0218"), 13, muted: true));
        foreach(var item in items)
        {
            var row=new Grid{ColumnDefinitions=new ColumnDefinitionCollection {new(GridLength.Star), new(new GridLength(40)), new(new GridLength(40))},ColumnSpacing=2,Padding=new Thickness(0,5)};
            var core=new Grid{ColumnDefinitions=new ColumnDefinitionCollection {new(new GridLength(32)), new(new GridLength(22)), new(GridLength.Star)},ColumnSpacing=8,MinimumHeightRequest=48,BackgroundColor=Colors.Transparent};
            core.Add(new ThinIconView{Icon=ThinIcon.DragHandle,WidthRequest=18,HeightRequest=22,VerticalOptions=LayoutOptions.Center,HorizontalOptions=LayoutOptions.Center,IconColor=ThemeService.Muted});
            core.Add(new ThinIconView{Icon=item.Type=="mail"?ThinIcon.Mail:ThinIcon.Calendar,WidthRequest=20,HeightRequest=20,VerticalOptions=LayoutOptions.Center,IconColor=ThemeService.Muted},1,0);
            var text=new VerticalStackLayout{Spacing=3,VerticalOptions=LayoutOptions.Center,InputTransparent=true};
            text.Add(DocumentUi.Text(item.Type=="mail"?L.Get("S1233"):L.Get("S0564"), 14, true));
            var summary=DocumentUi.Text(HomeWidgetSettings.Summary(item), 11, muted: true);
            summary.MaxLines=2;
            text.Add(summary);
            core.Add(text,2,0);
            // Only the core area can start a drag, so the edit and delete buttons are not drag
            // sources, while the whole row accepts drops.
            DragHover.Attach(core);
            var drag=new DragGestureRecognizer{CanDrag=true};
            // Records the dragged Id, puts the widget type in the drag data and dims the source
            // row until DropCompleted restores it.
            drag.DragStarting+=(_,args)=>{_dragged=item.Id;args.Data.Text=item.Type;row.Opacity=.55;
                // On Windows, limits the operation to Move and marks the event handled so these
                // settings apply.
                if(args.PlatformArgs is {} platform){platform.DragStartingEventArgs.AllowedOperations=Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                    platform.DragStartingEventArgs.Data.SetText(item.Type);
                    platform.Handled=true;}};
            drag.DropCompleted+=(_,_)=>{_dragged=null;row.Opacity=1;};
            core.GestureRecognizers.Add(drag);
            var drop=new DropGestureRecognizer{AllowDrop=true};
            // Highlights a row only while a different widget from this page is dragged over it.
            drop.DragOver+=(_,args)=>{if(_dragged!=null&&_dragged!=item.Id)row.BackgroundColor=ThemeService.SelectionBackground;
                if(args.PlatformArgs is {} platform){
                    // On Windows, Move is accepted only while a drag from this page is in
                    // progress, and the caption and glyph are hidden.
                    platform.DragEventArgs.AcceptedOperation=_dragged==null?Windows.ApplicationModel.DataTransfer.DataPackageOperation.None:
                        Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                    platform.DragEventArgs.DragUIOverride.IsCaptionVisible=false;platform.DragEventArgs.DragUIOverride.IsGlyphVisible=false;
                    platform.Handled=true;}};
            drop.DragLeave+=(_,_)=>row.BackgroundColor=Colors.Transparent;
            drop.Drop+=(_,_)=>{row.BackgroundColor=Colors.Transparent;
                // Move is queued on the dispatcher rather than run inside this handler, because it
                // re-renders and discards the row whose event is firing.
                if(_dragged is {} id) Dispatcher.Dispatch(()=>Move(id,item.Id));};
            row.GestureRecognizers.Add(drop);
            row.Add(core);
            row.Add(DocumentUi.IconButton(ThinIcon.Sliders, L.Get("S0698"), () => Edit(item)),1,0);
            // Nothing changes unless the dialog returns true.
            var delete=DocumentUi.IconButton(ThinIcon.Delete,L.Get("S1579"),async()=>{if(!await AppDialogs.AlertAsync(DialogOwner,L.Get("S1580"),L.Get("S1099"),L.Get("S1572"),L.Get("S0994")))return;
                HomeWidgetSettings.Save(HomeWidgetSettings.Load().Where(x=>x.Id!=item.Id));Render();});
            if(delete.Content is ThinIconView di) di.IconColor=Color.FromArgb("#EF9292");
            row.Add(delete,2,0);
            // A divider goes between rows but not after the last one, which is found by reference.
            _rows.Add(row);if(!ReferenceEquals(item,items[^1]))_rows.Add(Divider());
        }
    }
    /// <summary>
    /// Removes the item, then inserts it at the target's index. With A,B,C,D, dropping A on C gives
    /// from=0, to=2: B,C,D, then B,C,A,D, so the item lands after its target. Dropping D on B gives
    /// from=3, to=1: A,D,B,C, so it lands before. Unknown Ids and dropping a row on itself change
    /// nothing.
    /// </summary>
    void Move(string id,string target){var items=HomeWidgetSettings.Load();var from=items.FindIndex(x=>x.Id==id);var to=items.FindIndex(x=>x.Id==target);
        if(from<0||to<0||from==to)return;var item=items[from];items.RemoveAt(from);items.Insert(to,item);HomeWidgetSettings.Save(items);Render();}
}
