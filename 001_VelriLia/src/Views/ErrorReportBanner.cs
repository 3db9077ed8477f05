/*
 * Shows a dismissible error banner. It has a header row with the title, a details toggle, a send
 * button and a close control, followed by a collapsible scrollable details area and a status row
 * with a spinner. ShowAsync fills the banner from the error and report, stores the submit
 * callback, and returns a task that completes when the banner is dismissed. SendAsync runs that
 * callback one attempt at a time. A generation counter, bumped by every Dismiss, lets a send that
 * finishes after a dismissal or a new ShowAsync discard its result.
 */
using VelriLia.Services;
namespace VelriLia.Views;
public sealed class ErrorReportBanner:ContentView
{
    readonly Label _title,_details,_status;readonly ScrollView _detailsScroll;readonly Button _expand,_send;readonly Grid _close;
    readonly ActivityIndicator _spinner;
    /// <summary>
    /// _closed is the task handed out by ShowAsync. _submit is cleared on Dismiss. _busy blocks
    /// overlapping sends.
    /// </summary>
    TaskCompletionSource? _closed;Func<Task<bool>>? _submit;bool _busy;int _generation;
    public ErrorReportBanner()
    {
        _title=DocumentUi.Text("",12,true,false);_details=DocumentUi.Text("",12,false,false);_status=DocumentUi.Text("",12,false,false);
        _spinner=new ActivityIndicator{HeightRequest=18,WidthRequest=18,Color=Colors.White,IsVisible=false};
        _spinner.SetAppThemeColor(ActivityIndicator.ColorProperty,Color.FromArgb("#8E293B"),Colors.White);
        _title.SetAppThemeColor(Label.TextColorProperty,Color.FromArgb("#8E293B"),Color.FromArgb("#FFD9DF"));
        _details.SetAppThemeColor(Label.TextColorProperty,Color.FromArgb("#622B36"),Color.FromArgb("#EAD1D6"));
        _status.SetAppThemeColor(Label.TextColorProperty,Color.FromArgb("#622B36"),Color.FromArgb("#EAD1D6"));
        _title.LineBreakMode=LineBreakMode.TailTruncation;_title.MaxLines=1;
        this.SetAppThemeColor(BackgroundColorProperty,Color.FromArgb("#FFF0F2"),Color.FromArgb("#382A32"));
        // The lambda reads _detailsScroll, which is assigned later in this constructor; this works
        // because it only runs on click.
        _expand=ActionButton(L.Get("S1180"),()=>
        {
            _detailsScroll.IsVisible=!_detailsScroll.IsVisible;
            _expand.Text=_detailsScroll.IsVisible?L.Get("S1423"):L.Get("S1180");
        });
        _send=ActionButton(L.Get("S1010"),async()=>await SendAsync());
        _send.FontAttributes=FontAttributes.Bold;_send.CornerRadius=7;
        _send.SetAppThemeColor(Button.BackgroundColorProperty,Color.FromArgb("#F8DCE2"),Color.FromArgb("#593440"));
        _send.HeightRequest=36;_send.MinimumHeightRequest=36;_send.VerticalOptions=LayoutOptions.Center;
        // The close control is a 44x44 transparent button with an icon layered over it; the icon
        // is input-transparent so taps reach the button.
        _close=new Grid{WidthRequest=44,HeightRequest=44};
        var closeButton=ActionButton("",Dismiss);
        SemanticProperties.SetDescription(closeButton,L.Get("S0469"));ToolTipProperties.SetText(closeButton,L.Get("S0463"));
        var closeIcon=new ThinIconView{Icon=ThinIcon.Close,WidthRequest=24,HeightRequest=24,LineWidth=2.5,HorizontalOptions=LayoutOptions.Center,VerticalOptions=LayoutOptions.Center,InputTransparent=true};
        closeIcon.SetAppThemeColor(ThinIconView.IconColorProperty,Color.FromArgb("#8E293B"),Color.FromArgb("#FFD9DF"));
        _close.Add(closeButton);_close.Add(closeIcon);
        // The title takes the remaining width and truncates to one line. The toggle and send size
        // to their text, and the last column fixes the close control at 44.
        var header=new Grid{ColumnDefinitions=new()
        {
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Auto),
            new ColumnDefinition(new GridLength(44))
        },ColumnSpacing=4};
        header.Add(_title);header.Add(_expand,1,0);header.Add(_send,2,0);header.Add(_close,3,0);
        _detailsScroll=new ScrollView{Content=_details,IsVisible=false,MaximumHeightRequest=260,Margin=new(0,6,0,10)};
        var statusRow=new Grid{ColumnDefinitions=new()
        {
            new ColumnDefinition(GridLength.Auto),new ColumnDefinition(GridLength.Star)
        },ColumnSpacing=6};
        statusRow.Add(_spinner);statusRow.Add(_status,1,0);
        var stack=new VerticalStackLayout{Spacing=0,Padding=new(12,2)};
        stack.Add(header);stack.Add(_detailsScroll);stack.Add(statusRow);
        // A 2-unit top row holds the accent line, and the second row holds the content stack.
        var content=new Grid{RowDefinitions=new(){new RowDefinition(new GridLength(2)),new RowDefinition(GridLength.Auto)}};
        content.Add(new BoxView{Color=Color.FromArgb("#D9697C"),HeightRequest=2});content.Add(stack,0,1);
        Content=content;
    }
    /// <summary>
    /// Builds a transparent 44-high button with themed text and hover behaviour, whose click
    /// invokes the given action.
    /// </summary>
    static Button ActionButton(string text,Action action)
    {
        var button=new Button{Text=text,FontSize=12,Padding=new(5,0),HeightRequest=44,MinimumWidthRequest=0,BackgroundColor=Colors.Transparent};
        button.SetAppThemeColor(Button.TextColorProperty,Color.FromArgb("#8E293B"),Color.FromArgb("#FFD9DF"));
        VelriLia.Behaviors.ClickableHover.SetIsEnabled(button,true);button.Clicked+=(_,_)=>action();return button;
    }
    public void SetDetailsHeight(double height)
    {
        // Overrides the 260 cap set in the constructor.
        _detailsScroll.MaximumHeightRequest=height;
    }
    public Task ShowAsync(AppError error,ErrorReport report,Func<Task<bool>> submit)
    {
        // Dismiss first completes any earlier caller's task and invalidates its pending send.
        // RunContinuationsAsynchronously stops awaiting code from running inline inside Dismiss's
        // TrySetResult.
        Dismiss();_closed=new(TaskCreationOptions.RunContinuationsAsynchronously);_submit=submit;
        _title.Text=L.F("S1043",report.Code);
        _details.Text=L.F("S0097",error.UserMessage,error.Action,ErrorReportingSettings.PrivacyText,
            report.Code,report.Stage,report.Version,report.Platform,report.Time,report.ExceptionType,report.HttpStatus?.ToString()??"—",
            report.ProviderCode??"—",report.Id,report.Frames);
        // Resets state left by a previous showing: details collapsed, status hidden, and send
        // re-enabled and visible again after a failure hid it.
        _detailsScroll.IsVisible=false;_expand.Text=L.Get("S1180");_status.IsVisible=_spinner.IsVisible=_spinner.IsRunning=false;
        _send.IsEnabled=_send.IsVisible=true;IsVisible=true;
        return _closed.Task;
    }
    async Task SendAsync()
    {
        // Ignores clicks while a send is pending, or after Dismiss has cleared the callback.
        if(_busy||_submit is null)return;
        int generation=_generation;
        _busy=true;_send.IsEnabled=false;_status.Text=L.Get("S1023");_status.IsVisible=_spinner.IsVisible=_spinner.IsRunning=true;
        bool ok;
        // A throwing callback is treated like a false result.
        try{ok=await _submit();}catch{ok=false;}
        // A Dismiss during the await, including one from a new ShowAsync, bumped the counter, so
        // this result is dropped and the newer state is left untouched.
        if(generation!=_generation)return;
        if(ok)Dismiss();
        else
        {
            // On failure the send button is hidden, so this showing cannot be retried; only the
            // status message remains.
            _busy=false;_spinner.IsVisible=_spinner.IsRunning=false;_send.IsVisible=false;_status.Text=L.Get("S0722");
        }
    }
    public void Dismiss()
    {
        _generation++;IsVisible=false;_busy=false;_spinner.IsRunning=false;_submit=null;
        // TrySetResult does not throw if the task has already completed.
        _closed?.TrySetResult();_closed=null;
    }
}
