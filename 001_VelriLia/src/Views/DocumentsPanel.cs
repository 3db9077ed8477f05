/*
 * Shows a panel of recent documents under three tabs: documents from mail, local documents, and a
 * cloud view. Users can select several documents and delete, share or upload them together.
 * RefreshAsync loads the documents from DocumentService.Store. ApplyFilter then rebuilds the list
 * for the active tab, drops selections that are no longer listed and redraws every live row. Each
 * DocumentRow reads the panel's selection, anchor, busy and opened-document state when it renders
 * and calls back into the panel to toggle, open or act. The bulk actions share the _busy flag,
 * which disables the list and the action bar until the awaited work ends.
 */
using VelriLia.Services;
using VelriLia.Models;
using Microsoft.Maui.Controls.Shapes;
using VelriLia.Behaviors;

namespace VelriLia.Views;

public sealed class DocumentsPanel : ContentView
{
    private readonly DocumentCloudsView _clouds=new(){IsVisible=false};
    private readonly Button _pick;
    private readonly CollectionView _list=new(){SelectionMode=SelectionMode.None};
    private readonly Label _empty=DocumentUi.Text(L.Get("S0974"),15,false,true);
    /// <summary>
    /// _filter picks the tab: 0 lists mail documents, 1 lists other non-cloud documents, and 2
    /// hides the list and shows _clouds instead.
    /// </summary>
    private readonly Button[] _filters; private List<RecentDocument> _documents=[]; private int _filter;
    /// <summary>
    /// _selectedId is the document last opened, which is highlighted apart from the checkbox
    /// selection; _mailBadge is the label of the mail shortcut.
    /// </summary>
    private string? _selectedId; private Label? _mailBadge;
    /// <summary>
    /// Holds document Ids. ApplyFilter prunes it to the Ids in the current list, so Selected()
    /// never includes documents from another tab.
    /// </summary>
    private readonly HashSet<string> _selection=new();
    /// <summary>
    /// CollectionView creates and recycles rows on its own, so rows are held weakly and dead
    /// references are dropped in RefreshSelection.
    /// </summary>
    private readonly List<WeakReference<DocumentRow>> _rows=[];
    private Grid? _actions;
    private readonly Label _count=DocumentUi.Text(string.Empty,12,true,false);
    /// <summary>
    /// Id of the last row toggled without Shift; a Shift click selects the range from here.
    /// </summary>
    private string? _anchor;
    /// <summary>
    /// True while a bulk action is awaited. While it is set, every action, toggle and open returns
    /// early.
    /// </summary>
    private bool _busy;
    public event Action? PickRequested;
    public event Action? CloudConnectionsRequested;
    public event Action<string>? NavigateRequested;
    public event Action<RecentDocument>? OpenRequested;
    public event Action<DocumentCloudAccount,DocumentCloudItem>? CloudOpenRequested;
    /// <summary>
    /// With a count of 3 the label shows the formatted S1234 text, and with 0 it goes back to the
    /// plain S1233 title; the accessibility description always includes the number.
    /// </summary>
    public void UpdateMailBadge(int count){if(_mailBadge is null)return;_mailBadge.Text=count>0?L.F("S1234",count):L.Get("S1233");SemanticProperties.SetDescription(_mailBadge,L.F("S0858",count));}
    public DocumentsPanel()
    {
        DocumentUi.Surface(this);
        // Row 0 holds the filter card. Row 1 holds the list and the cloud view in the same cell,
        // and only one is visible at a time. Rows 2, 3 and 4 hold the pick button, the selection
        // action bar and the navigation bar.
        Grid root=new()
        {
            RowDefinitions=
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };
        VerticalStackLayout top=new(){Padding=DocumentUi.PageHeaderPadding,Spacing=12};
        _pick=DocumentUi.Button(L.Get("S0992"),()=>PickRequested?.Invoke(),true);
        _pick.Margin=new(14,8);
        _pick.IsVisible=false;
        root.Add(_pick,0,2);
        Grid filterGrid=new()
        {
            ColumnDefinitions=
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };
        string[] filterTitles={L.Get("S1233"),L.Get("S1627"),L.Get("S0896")};
        // Each segment button keeps its own index, so a click sets the matching tab and reapplies
        // the filter.
        _filters=filterTitles.Select((text,index)=>
        {
            SegmentButton button=new(){Text=text};
            button.Clicked+=(_,_)=>{_filter=index;ApplyFilter();};
            filterGrid.Add(button,index,0);
            return(Button)button;
        }).ToArray();
        top.Add(DocumentUi.Card(filterGrid));
        root.Add(top);
        _empty.HorizontalTextAlignment=TextAlignment.Center;
        _empty.Margin=new(20,45);
        _list.EmptyView=_empty;_list.ItemTemplate=new(CreateDocumentRow);root.Add(_list,0,1);
        root.Add(_clouds,0,1);
        _clouds.OpenRequested+=(account,item)=>CloudOpenRequested?.Invoke(account,item);
        _clouds.ConnectionsRequested+=()=>CloudConnectionsRequested?.Invoke();
        // The cloud view is active only while the panel is visible and the cloud tab is chosen, so
        // hiding the panel also deactivates it.
        PropertyChanged+=(_,e)=>{if(e.PropertyName==IsVisibleProperty.PropertyName)_clouds.SetActive(IsVisible&&_filter==2);};

        Grid navigation=new(){Padding=new(6,7,6,8),RowSpacing=6,
            ColumnDefinitions={new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),new ColumnDefinition(GridLength.Star)}};
        // Row 0 is a 1-pixel separator line and row 1 holds the shortcuts. The extra column gives
        // five columns for the five shortcuts, which the separator spans.
        navigation.RowDefinitions.Add(new(new GridLength(1)));navigation.RowDefinitions.Add(new(GridLength.Auto));
        navigation.ColumnDefinitions.Add(new(GridLength.Star));
        var separator=new BoxView{Color=ThemeService.Muted,Opacity=.30};
        Grid.SetColumnSpan(separator,5);navigation.Add(separator);
        (string Title,string Page,ThinIcon Icon)[] shortcuts={(L.Get("S0696"),"settings",ThinIcon.Settings),
            (L.Get("S1233"),"mail",ThinIcon.Mail),(L.Get("S0564"),"calendar",ThinIcon.Calendar),
            (L.Get("S0404"),"documents",ThinIcon.Document),(L.Get("S0135"),"assistant",ThinIcon.Assistant)};
        for(int index=0;index<shortcuts.Length;index++)
        {
            var item=shortcuts[index];VerticalStackLayout box=new(){Spacing=2};
            ThinIconView icon=new()
            {
                Icon=item.Icon,WidthRequest=20,HeightRequest=20,
                HorizontalOptions=LayoutOptions.Center,
                IconColor=item.Page=="documents"?ThemeService.Accent:ThemeService.Muted
            };
            Label label=DocumentUi.Text(item.Title,10,false,false);
            label.HorizontalOptions=LayoutOptions.Center;
            // Only the documents shortcut uses the accent colours, with separate light and dark
            // theme values, to mark the current page.
            icon.SetAppThemeColor(ThinIconView.IconColorProperty,Color.FromArgb(item.Page=="documents"?"#0075A8":"#0B2854"),Color.FromArgb(item.Page=="documents"?"#00D9F5":"#B8CEE0"));
            if(item.Page=="documents")label.SetAppThemeColor(Label.TextColorProperty,Color.FromArgb("#0075A8"),Color.FromArgb("#00D9F5"));
            if(item.Page=="mail")_mailBadge=label;
            // item is declared inside the loop body, so each tap handler raises its own page key.
            box.Add(icon);box.Add(label);TapGestureRecognizer tap=new();tap.Tapped+=(_,_)=>NavigateRequested?.Invoke(item.Page);
            box.GestureRecognizers.Add(tap);ClickableHover.SetIsEnabled(box,true);navigation.Add(box,index,1);
        }
        DocumentUi.NormalizeNavigation(navigation,"documents");
        root.Add(CreateDocumentActions(),0,3);
        root.Add(navigation,0,4);
        Content=root;
        // The handler is attached to the static ThemeService.Changed event only while the panel is
        // loaded. ApplyFilter repaints the filter buttons and rows in the new theme colours.
        Loaded+=(_,_)=>ThemeService.Changed+=ApplyFilter;Unloaded+=(_,_)=>ThemeService.Changed-=ApplyFilter;
    }
    public async Task RefreshAsync()
    {
        // Replaces the whole cached list, then reapplies the current tab to it.
        _documents=await DocumentService.Store.ListAsync();
        ApplyFilter();
    }
    public void ShowClouds(){_filter=2;ApplyFilter();}
    private void ApplyFilter()
    {
        for(int index=0;index<_filters.Length;index++)
        {
            _filters[index].BackgroundColor=index==_filter?ThemeService.Accent:Colors.Transparent;
            _filters[index].TextColor=index==_filter?ThemeService.OnAccent:ThemeService.Text;
        }
        _pick.IsVisible=_filter==1;
        _list.IsVisible=_filter!=2;
        _clouds.IsVisible=_filter==2;
        _clouds.SetActive(IsVisible&&_filter==2);
        _empty.Text=_filter==0?L.Get("S0498"):L.Get("S0972");
        // Documents with FromCloud set are never listed. With FromMail set, a document appears
        // only on tab 0; otherwise only on tab 1. Tab 2 yields an empty array.
        _list.ItemsSource=_documents.Where(d=>!d.FromCloud&&((_filter==0&&d.FromMail)||(_filter==1&&!d.FromMail))).ToArray();
        var visible=((IEnumerable<RecentDocument>)_list.ItemsSource).Select(d=>d.Id).ToHashSet();
        _selection.RemoveWhere(id=>!visible.Contains(id));
        RefreshSelection();
    }
    /// <summary>
    /// The host supplies these callbacks. When one is null, the matching action returns without
    /// doing anything.
    /// </summary>
    public Func<IReadOnlyList<RecentDocument>,Task>? ShareRequested{get;set;}
    public Func<IReadOnlyList<RecentDocument>,Task>? UploadRequested{get;set;}
    private async Task UploadDocumentsAsync(IReadOnlyList<RecentDocument> documents)
    {
        if(_busy||documents.Count==0||UploadRequested is null)return;
        // The busy state is set and shown before the await, so the list is disabled during the
        // upload; finally clears it even when the callback throws.
        _busy=true;RefreshSelection();
        try{await UploadRequested(documents);}
        catch(Exception exception){await ShowActionErrorAsync(exception);}
        finally{_busy=false;RefreshSelection();}
    }
    private View CreateDocumentRow()
    {
        // Every row created by the template is registered so that RefreshSelection can re-render
        // it.
        var row=new DocumentRow(this);_rows.Add(new(row));return row;
    }
    private Grid CreateDocumentActions()
    {
        // Column 0 holds the count label. Delete, share, close and upload follow in columns 1 to
        // 4.
        _actions=new()
        {
            Padding=new(14,4),ColumnSpacing=8,IsVisible=false,
            ColumnDefinitions=
            {
                new(GridLength.Star),new(GridLength.Auto),new(GridLength.Auto),
                new(GridLength.Auto),new(GridLength.Auto)
            }
        };
        DocumentUi.Surface(_actions,true);
        _actions.Add(_count);
        // The upload runs without being awaited; its errors are caught inside
        // UploadDocumentsAsync.
        _actions.Add(DocumentUi.IconButton(ThinIcon.Cloud,L.Get("S1420"),()=>{_=UploadDocumentsAsync(Selected());}),4,0);
        _actions.Add(DocumentUi.IconButton(ThinIcon.Delete,L.Get("S1581"),()=>DeleteDocumentsAsync(Selected())),1,0);
        _actions.Add(DocumentUi.IconButton(ThinIcon.Share,L.Get("S1146"),ShareDocumentsAsync),2,0);
        _actions.Add(DocumentUi.IconButton(ThinIcon.Close,L.Get("S0996"),()=>
        {
            // Closing clears both the selection and the range anchor, but is ignored while an
            // action is running.
            if(_busy)return;_selection.Clear();_anchor=null;RefreshSelection();
        }),3,0);
        return _actions;
    }
    /// <summary>
    /// Returns the selected documents in cached-list order, not in the order they were clicked.
    /// </summary>
    private RecentDocument[] Selected()=>_documents.Where(d=>_selection.Contains(d.Id)).ToArray();
    private void RefreshSelection()
    {
        if(_actions is null)return;
        // While busy, the label shows the working text instead of the count, and the bar stays
        // visible even if the selection is empty.
        _count.Text=_busy?L.Get("S1144"):L.F("S0308",_selection.Count);
        _actions.IsVisible=_selection.Count>0||_busy;
        _actions.IsEnabled=!_busy;
        _list.IsEnabled=!_busy;
        _rows.RemoveAll(reference=>!reference.TryGetTarget(out _));
        foreach(var reference in _rows)
            if(reference.TryGetTarget(out var row))row.Render();
    }
    private void ToggleDocument(RecentDocument document)
    {
        if(_busy)return;
        var documents=((IEnumerable<RecentDocument>)_list.ItemsSource).ToArray();
        // The range is found by position among the Ids of the currently listed documents.
        var range=BulkMailPolicy.SelectionRange(documents.Select(d=>d.Id).ToArray(),_anchor,document.Id);
        if(ShiftDown()&&range is not null)
        {
            // A Shift range only adds and leaves the anchor unchanged. If the range is (1,4), the
            // documents at indexes 1, 2, 3 and 4 are added, and any already selected stay
            // selected.
            for(int index=range.Value.first;index<=range.Value.last;index++)_selection.Add(documents[index].Id);
        }
        else
        {
            // Remove returns false when the Id was absent, so this line toggles the document; the
            // clicked document becomes the new anchor.
            if(!_selection.Remove(document.Id))_selection.Add(document.Id);
            _anchor=document.Id;
        }
        RefreshSelection();
    }
    /// <summary>
    /// Reads the Shift key state through the WinUI keyboard API for the current thread.
    /// </summary>
    private static bool ShiftDown()
        =>(Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            &Windows.UI.Core.CoreVirtualKeyStates.Down)!=0;
    private async Task DeleteDocumentsAsync(IReadOnlyList<RecentDocument> documents)
    {
        if(_busy||documents.Count==0)return;
        _busy=true;RefreshSelection();
        try
        {
            // If the confirmation is declined, the method returns, and finally still clears the
            // busy state.
            if(!await AppDialogs.AlertAsync(Application.Current!.Windows[0].Page!,
                L.Get("S1591"),L.F("S0403",documents.Count),L.Get("S1572"),L.Get("S0994")))return;
            // After the store forgets the documents, they leave the selection and the opened
            // highlight, and the list is reloaded.
            await DocumentService.Store.ForgetManyAsync(documents.Select(d=>d.Id));
            _selection.ExceptWith(documents.Select(d=>d.Id));
            if(documents.Any(d=>d.Id==_selectedId))_selectedId=null;
            await RefreshAsync();
        }
        catch(Exception exception){await ShowActionErrorAsync(exception);}
        finally{_busy=false;RefreshSelection();}
    }
    private async Task ShareDocumentsAsync()
    {
        if(_busy||_selection.Count==0||ShareRequested is null)return;
        // The selection is captured before the busy state is set, so the callback gets the
        // documents selected at the time of the click.
        var documents=Selected();_busy=true;RefreshSelection();
        try{await ShareRequested(documents);}
        catch(Exception exception){await ShowActionErrorAsync(exception);}
        finally{_busy=false;RefreshSelection();}
    }
    private static async Task ShowActionErrorAsync(Exception exception)
    {
        // Logs a fixed InvalidOperationException under the "documents.selection" area. The dialog
        // shows the caught exception's own message only for DocumentPreviewException; for any
        // other exception it shows the generic S0736 text.
        await ErrorLogService.LogAsync(new InvalidOperationException("DOCUMENT-ACTION"),"documents.selection",null,true);
        await AppDialogs.AlertAsync(Application.Current!.Windows[0].Page!,L.Get("S0404"),
            exception is DocumentPreviewException preview?preview.Message:L.Get("S0736"),L.Get("S0463"));
    }
    /// <summary>
    /// One recycled list row. It shows a type tile or a checkbox, the name and metadata, and
    /// per-row upload and delete buttons.
    /// </summary>
    private sealed class DocumentRow : Grid
    {
        private readonly DocumentsPanel _owner;
        private readonly Label _type=DocumentUi.Text(string.Empty,9,true,false),_name=DocumentUi.Text(string.Empty,14,true,false),
            _source=DocumentUi.Text(string.Empty,10,false,true),_info=DocumentUi.Text(string.Empty,10,false,true);
        private readonly Border _tile;private readonly BoxView _topLine=new(){HeightRequest=1};
        private readonly ThinIconView _checkMark=new()
        {
            Icon=ThinIcon.Check,WidthRequest=16,HeightRequest=16,
            HorizontalOptions=LayoutOptions.Center,
            VerticalOptions=LayoutOptions.Center,
            IconColor=Color.FromArgb("#15232D")
        };
        private readonly Border _check=new()
        {
            InputTransparent=true,WidthRequest=20,HeightRequest=20,Padding=0,StrokeThickness=1.5,StrokeShape=
                new RoundRectangle{CornerRadius=3},HorizontalOptions=LayoutOptions.Center,VerticalOptions=LayoutOptions.Center
        };
        /// <summary>
        /// _suppressUntil is set 700 ms ahead after a long press, so the tap that ends the press
        /// neither toggles the document again nor opens it.
        /// </summary>
        private bool _hover;private DateTime _suppressUntil;
        private RecentDocument? Document=>BindingContext as RecentDocument;
        public DocumentRow(DocumentsPanel owner)
        {
            _owner=owner;Padding=new(14,0);MinimumHeightRequest=49;
            // Rows are the top line, the content and a 1-pixel divider. Columns are the 32-wide
            // tile, the text, upload and delete.
            RowDefinitions=[new(GridLength.Auto),new(GridLength.Auto),new(new GridLength(1))];RowSpacing=0;
            ColumnDefinitions=[new(new GridLength(32)),new(GridLength.Star),new(new GridLength(32)),new(new GridLength(32))];
            ColumnSpacing=6;
            _topLine.SetAppThemeColor(BoxView.ColorProperty,Color.FromArgb("#D2DFE8"),Color.FromArgb("#354B59"));
            Add(_topLine);Grid.SetColumnSpan(_topLine,4);
            var divider=new BoxView{HeightRequest=1,InputTransparent=true};
            divider.SetAppThemeColor(BoxView.ColorProperty,Color.FromArgb("#D2DFE8"),Color.FromArgb("#354B59"));
            this.Add(divider,0,2);Grid.SetColumnSpan(divider,4);
            _type.HorizontalTextAlignment=TextAlignment.Center;_type.TextColor=Colors.White;
            _tile=DocumentUi.Card(_type);_tile.WidthRequest=_tile.HeightRequest=32;
            _check.Content=_checkMark;
            // The tile and the checkbox share one cell; Render shows exactly one of them.
            Grid icon=new(){HeightRequest=48};icon.Add(_tile);icon.Add(_check);
            _tile.VerticalOptions=LayoutOptions.Center;
            this.Add(icon,0,1);
            VerticalStackLayout text=new(){Spacing=2,Padding=new(0,6),VerticalOptions=LayoutOptions.Center};
            _name.LineBreakMode=_source.LineBreakMode=LineBreakMode.TailTruncation;
            _source.MaxLines=_info.MaxLines=1;_name.MaxLines=1;
            Grid meta=new()
            {
                ColumnDefinitions=
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing=6
            };
            meta.Add(_source);meta.Add(_info,1,0);
            text.Add(_name);text.Add(meta);
            this.Add(text,1,1);
            var delete=DocumentUi.IconButton(ThinIcon.Delete,L.Get("S1590"),()=>{var d=Document;if(d is not null)_=_owner.DeleteDocumentsAsync([d]);});
            var upload=DocumentUi.IconButton(ThinIcon.Cloud,L.Get("S1419"),()=>{var d=Document;if(d is not null)_=_owner.UploadDocumentsAsync([d]);});
            upload.WidthRequest=32;this.Add(upload,2,1);
            delete.WidthRequest=32;this.Add(delete,3,1);
            TapGestureRecognizer activation=new();
            // A tap on the icon toggles selection on desktop or when anything is already selected;
            // otherwise it opens the document.
            activation.Tapped+=(_,_)=>
            {
                if(DateTime.UtcNow<_suppressUntil)return;
                var document=Document;if(document is null)return;
                if(DeviceInfo.Idiom==DeviceIdiom.Desktop||_owner._selection.Count>0)
                    _owner.ToggleDocument(document);
                else Open(document);
            };
            TapGestureRecognizer nameActivation=new();
            // A tap on the text always goes through Open, which itself toggles instead of opening
            // when a selection exists or Shift is held.
            nameActivation.Tapped+=(_,_)=>
            {if(DateTime.UtcNow>=_suppressUntil){var document=Document;if(document is not null)Open(document);}};
            icon.GestureRecognizers.Add(activation);text.GestureRecognizers.Add(nameActivation);
            PointerGestureRecognizer pointer=new();
            pointer.PointerEntered+=(_,_)=>{_hover=true;Render();};
            pointer.PointerExited+=(_,_)=>{_hover=false;Render();};
            GestureRecognizers.Add(pointer);
            // The long-press behaviour is attached when the native handler changes.
            HandlerChanged+=(_,_)=>MailLongPress.Attach(this,()=>{var document=Document;if(document is not null){
                _suppressUntil=DateTime.UtcNow.AddMilliseconds(700);_owner.ToggleDocument(document);}});
            // A recycled row may receive a new document while still marked as hovered, so the
            // hover state is reset before rendering.
            BindingContextChanged+=(_,_)=>{_hover=false;Render();};
            ClickableHover.SetIsEnabled(icon,true);ClickableHover.SetIsEnabled(text,true);
        }
        private void Open(RecentDocument document)
        {
            if(_owner._busy)return;
            if(_owner._selection.Count>0||ShiftDown())_owner.ToggleDocument(document);
            else {_owner._selectedId=document.Id;_owner.RefreshSelection();_owner.OpenRequested?.Invoke(document);}
        }
        public void Render()
        {
            var document=Document;if(document is null)return;
            // The extra top line appears only on the first document of the current list.
            _topLine.IsVisible=_owner._list.ItemsSource?.Cast<RecentDocument>().FirstOrDefault()?.Id==document.Id;
            var badge=DocumentFileBadge.Describe(document.Name);
            _type.Text=badge.Label;_name.Text=document.Name;
            _source.Text=document.SourceText;_info.Text=document.SizeText+" · "+document.DateText;
            _tile.BackgroundColor=Color.FromArgb(badge.Color);
            var selected=_owner._selection.Contains(document.Id);
            _checkMark.IsVisible=selected;
            _check.BackgroundColor=selected?ThemeService.Accent:Colors.Transparent;
            _check.Stroke=new SolidColorBrush(selected?ThemeService.Accent:ThemeService.Muted);
            SemanticProperties.SetDescription(_check,selected?L.Get("S0402"):L.Get("S0311"));
            // Checkboxes show on every row once any document is selected, and on a single row
            // while the pointer hovers over it.
            _check.IsVisible=_owner._selection.Count>0||_hover;
            _tile.IsVisible=!_check.IsVisible;
            // A row is highlighted when it is checked or when it is the document last opened.
            BackgroundColor=selected||document.Id==_owner._selectedId?ThemeService.SelectionBackground:Colors.Transparent;
        }
    }
}
