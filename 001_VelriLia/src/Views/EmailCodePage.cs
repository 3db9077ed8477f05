/*
 * Shows a modal page that asks for a six-digit code sent by email. On first load it requests a
 * code from CloudAccountService once, then stores the returned challenge id and the time when a
 * resend is allowed. A one-second timer refreshes the resend countdown and which buttons are
 * enabled. Confirm passes the challenge id and the typed code to the caller's delegate and closes
 * with true. Cancel, the back button and the page disappearing all close it, abort any pending
 * request and complete Completion with false.
 */
using VelriLia.Services;
namespace VelriLia.Views;

public sealed class EmailCodePage:ContentPage{
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline inside
    /// CloseAsync or OnDisappearing.
    /// </summary>
    readonly TaskCompletionSource<bool> _completion=new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CancellationTokenSource _cancel=new();
    /// <summary>
    /// Once set, every handler stops touching the UI or the completion.
    /// </summary>
    bool _closed;
    readonly Entry _code=new(){Placeholder=L.Get("S0024"),Keyboard=Keyboard.Numeric,MaxLength=6,HorizontalTextAlignment=TextAlignment.Center,TextColor=Colors.White};
    readonly Label _status=new(){TextColor=ThemeService.Text,FontSize=13};
    readonly Button _send=new(){Text=L.Get("S1011"),IsEnabled=false};
    readonly Button _confirm=new(){Text=L.Get("S1188"),BackgroundColor=Color.FromArgb("#00CBE6"),TextColor=Colors.Black};
    string? _challenge;
    DateTime _resendAt;
    bool _busy;
    bool _initialSendStarted;
    readonly IDispatcherTimer _resendTimer;
    public Task<bool> Completion=>_completion.Task;
    public EmailCodePage(string email,string purpose,Func<string,string,Task> confirm){
        Title=L.Get("S1193");DocumentUi.Surface(this);
        var cancel=DocumentUi.Button(L.Get("S0994"),()=>CloseAsync(false));cancel.BackgroundColor=Colors.Transparent;
        foreach(var control in new[]{_send,_confirm}){control.HeightRequest=44;control.Padding=new(12,0);control.CornerRadius=9;control.FontSize=14;}
        _code.HeightRequest=48;_code.VerticalTextAlignment=TextAlignment.Center;_code.BackgroundColor=Colors.Transparent;
        _code.SetAppThemeColor(Entry.TextColorProperty,Colors.Black,Colors.White);
        _confirm.SetAppThemeColor(BackgroundColorProperty,Color.FromArgb("#0075A8"),Color.FromArgb("#00CBE6"));
        _confirm.SetAppThemeColor(Button.TextColorProperty,Colors.White,Colors.Black);
        _status.IsVisible=false;
        _status.SetAppThemeColor(Label.TextColorProperty,Colors.Black,Colors.White);
        // Clearing the status text to empty or whitespace hides the label.
        _status.PropertyChanged+=(_,e)=>{if(e.PropertyName==Label.TextProperty.PropertyName)_status.IsVisible=!string.IsNullOrWhiteSpace(_status.Text);};
        var content=new VerticalStackLayout{Padding=DocumentUi.PageHeaderPadding,Spacing=12,HorizontalOptions=LayoutOptions.Fill,
            Children={DocumentUi.PageTitle(L.Get("S1185")),DocumentUi.Text(L.F("S0588",email),13),DocumentUi.Card(_code,new(12,0)),_status,_confirm,_send,cancel}};
        var scroll=new ScrollView{Content=content,HorizontalOptions=LayoutOptions.Fill};
        var frame=new Grid{HorizontalOptions=LayoutOptions.Fill};frame.Add(scroll);
        // Centers the content at 420 wide: a 1000-wide frame gives 290 on each side, and anything
        // narrower than 420 gives 0.
        frame.SizeChanged+=(_,_)=>scroll.Margin=new(Math.Max(0,(frame.Width-420)/2),0);
        Content=frame;
        _confirm.IsEnabled=false;
        // Runs one action at a time and ignores calls while busy or closed. Network errors show a
        // generic message and other errors show their own message; control state is restored
        // afterwards.
        async Task Run(Func<Task>action){
            if(_busy||_closed)return;
            _busy=true;_send.IsEnabled=false;_confirm.IsEnabled=false;
            try{await action();}catch(Exception e){if(!_closed)_status.Text=e is HttpRequestException or TaskCanceledException?L.Get("S0877"):e.Message;}
            finally{_busy=false;if(!_closed)UpdateControls();}
        }
        async Task SendAsync()=>await Run(async()=>{
            // A click before the resend deadline does nothing.
            if(DateTime.UtcNow<_resendAt)return;
            _status.Text=L.Get("S1022");_challenge=null;_code.Text="";
            var sent=await CloudAccountService.Current.RequestCodeAsync(email,purpose,_cancel.Token);
            // If the page closed during the request, the result is discarded.
            if(_closed)return;
            _challenge=sent.ChallengeId;_resendAt=DateTime.UtcNow.AddSeconds(sent.RetryAfter);
            _status.Text=L.F("S0593",email);
        });
        _send.Clicked+=async(_,_)=>await SendAsync();
        // Loaded may fire more than once, so the flag limits the automatic send to one.
        // UpdateControls also needs the flag before it enables Send.
        Loaded+=async(_,_)=>{if(_initialSendStarted)return;_initialSendStarted=true;await SendAsync();};
        _resendTimer=Dispatcher.CreateTimer();_resendTimer.Interval=TimeSpan.FromSeconds(1);
        _resendTimer.Tick+=(_,_)=>UpdateControls();
        _code.TextChanged+=(_,_)=>UpdateControls();
        _confirm.Clicked+=(_,_)=>Confirm();async void Confirm()=>await Run(async()=>{
            // The exception's message reaches the status label through Run's catch.
            if(_challenge==null||(_code.Text??"").Length!=6)throw new InvalidOperationException(L.Get("S0211"));
            await confirm(_challenge,_code.Text!);if(!_closed)await CloseAsync(true);});
    }
    async Task CloseAsync(bool confirmed){
        // The page is popped only when it is the top modal. The finally block completes Completion
        // even if popping throws.
        if(_closed)return;_closed=true;_cancel.Cancel();_resendTimer.Stop();
        try{if(Navigation.ModalStack.LastOrDefault()==this)await Navigation.PopModalAsync();}
        finally{_completion.TrySetResult(confirmed);}
    }
    void UpdateControls(){
        if(_closed)return;
        // With 4.2 s left, Ceiling gives 5; a past deadline gives a negative value, which is
        // clamped to 0.
        int wait=Math.Max(0,(int)Math.Ceiling((_resendAt-DateTime.UtcNow).TotalSeconds));
        _send.Text=wait>0?L.F("S1012",wait):L.Get("S1011");
        _send.IsEnabled=_initialSendStarted&&!_busy&&wait==0;
        _confirm.IsEnabled=!_busy&&_challenge!=null&&_code.Text?.Length==6&&_code.Text.All(char.IsAsciiDigit);
    }
    protected override void OnAppearing(){base.OnAppearing();_resendTimer.Start();UpdateControls();}
    protected override void OnDisappearing(){_resendTimer.Stop();if(!_closed){_closed=true;_cancel.Cancel();_completion.TrySetResult(false);}base.OnDisappearing();}
    /// <summary>
    /// Returning true suppresses the default back navigation, because CloseAsync pops the page
    /// itself.
    /// </summary>
    protected override bool OnBackButtonPressed(){_=CloseAsync(false);return true;}
}
