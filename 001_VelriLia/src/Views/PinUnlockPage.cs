/*
 * Builds a six-digit PIN unlock screen. PinCodeInput lays a nearly invisible numeric Entry over
 * six bordered cells, keeps the Entry text digits-only, and repaints the cells from that text and
 * the cursor position, raising ValueChanged, Completed and EditingEnded for its host.
 * PinUnlockPage hosts one such input and submits automatically once six digits are present. It
 * verifies them through AppPin and calls the unlocked callback only if AppLock's background
 * version is unchanged afterwards. Focus is re-requested on load, on appearing, on window
 * activation or resume, and after each attempt, and any pending request is cancelled first.
 */
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class PinCodeInput : ContentView
{
    private readonly Entry _input;
    /// <summary>
    /// Set while the TextChanged handler writes filtered text back into the Entry, so that the
    /// nested TextChanged it causes returns at once instead of filtering, painting and raising
    /// ValueChanged a second time.
    /// </summary>
    private bool _updating;
    private readonly Border[] _cells = new Border[6];
    private readonly Label[] _digits = new Label[6];
    private readonly bool _masked;

    public string Text
    {
        get => _input.Text ?? "";
        set => _input.Text = value ?? "";
    }

    public event EventHandler? Completed;
    public event EventHandler? ValueChanged;
    public event EventHandler? EditingEnded;

    public async Task FocusInputAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested || !IsLoaded || !IsEnabled ||
            _input.Handler == null)
        {
            return;
        }

        _input.Focus();
    }

    public async void ReleaseFocus()
    {
        try
        {
        }
        finally
        {
            _input.Unfocus();
        }
    }

    public PinCodeInput(string title, bool masked = true)
    {
        _masked = masked;
        var content = new VerticalStackLayout { Spacing = 8 };
        content.Add(DocumentUi.Text(title, 13, semibold: true));

        var row = new Grid
        {
            ColumnSpacing = 8,
            HeightRequest = 44,
            WidthRequest = 304,
            HorizontalOptions = LayoutOptions.Start
        };
        // The Entry takes all input while the cells only display it. Opacity .01 hides its own
        // text, ZIndex 1 puts it above the cells, and the cells are InputTransparent so taps
        // anywhere on the row reach it.
        _input = new Entry
        {
            IsPassword = masked,
            Keyboard = Keyboard.Numeric,
            MaxLength = 6,
            IsTextPredictionEnabled = false,
            IsSpellCheckEnabled = false,
            Opacity = .01,
            InputTransparent = false,
            FontSize = 22,
            ZIndex = 1
        };
        SemanticProperties.SetDescription(_input, title + L.Get("S0012"));
        for (var i = 0; i < 6; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(44));
        }

        for (var i = 0; i < 6; i++)
        {
            _digits[i] = DocumentUi.Text("", 24);
            _digits[i].HorizontalTextAlignment = TextAlignment.Center;
            _digits[i].VerticalTextAlignment = TextAlignment.Center;
            _digits[i].InputTransparent = true;
            var cell = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 },
                StrokeThickness = 1,
                Padding = 0,
                Content = _digits[i]
            };
            cell.InputTransparent = true;
            _cells[i] = cell;
            DocumentUi.Surface(cell, true);
            row.Add(cell, i, 0); // dans la grille avant l'entrée superposée
        }
        row.Add(_input);
        // Spanning all six columns makes the whole row one tap target for the single Entry.
        Grid.SetColumnSpan(_input, 6);
        _input.TextChanged += (_, _) =>
        {
            if (_updating)
            {
                return;
            }

            // Keeps only ASCII digits and at most six of them, so pasting "12a3" becomes "123".
            // When this differs from the current text, it is written back with the cursor moved to
            // the end.
            var digits = new string(Text.Where(c => c is >= '0' and <= '9').Take(6).ToArray());
            if (digits != Text)
            {
                _updating = true;
                _input.Text = digits;
                _input.CursorPosition = digits.Length;
                _updating = false;
            }

            // Runs once per real change, after any correction, so listeners always read the
            // filtered text.
            Paint();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        };
        _input.Focused += (_, _) => Paint();
        _input.Unfocused += (_, _) =>
        {
            Paint();
            EditingEnded?.Invoke(this, EventArgs.Empty);
        };
        _input.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Entry.CursorPosition))
            {
                Paint();
            }
        };
        _input.Completed += (_, _) => Completed?.Invoke(this, EventArgs.Empty);
        content.Add(row);
        Content = content;
        Paint();

        void FitCells()
        {
            if (Width <= 40)
            {
                return;
            }

            // The 40 is the five column spacings of 8. With Width 340, (340-40)/6 = 50 is capped
            // at 44. With Width 220 the result is 30, so the row becomes 30 high and 220 wide.
            var cell = Math.Min(44, Math.Floor((Width - 40) / 6)); // largeur interne (padding 0), carré où possible
            // Mesure stable : sinon le contrôle résout puis étire la grille
            // à l'espace du 1er rendu, collant le PIN au bord gauche.
            if (Math.Abs(row.HeightRequest - cell) < .5)
            {
                return;
            }

            row.HeightRequest = cell;
            row.WidthRequest = cell * 6 + 40;
            foreach (var column in row.ColumnDefinitions)
            {
                column.Width = new GridLength(cell);
            }
        }

        SizeChanged += (_, _) => FitCells();
        Loaded += (_, _) => FitCells();
    }

    private void Paint()
    {
        for (var i = 0; i < 6; i++)
        {
            _digits[i].Text = i < Text.Length ? (_masked ? "●" : Text[i].ToString()) : "";
            // The cursor index is clamped to 5, so with all six digits entered (cursor at 6) the
            // last cell stays highlighted. The first colour of each pair is used in the light
            // theme and the second in the dark theme.
            var active = _input.IsFocused && i == Math.Min(_input.CursorPosition, 5);
            _cells[i].SetAppThemeColor(Border.StrokeProperty,
                Color.FromArgb(active ? "#0075A8" : "#B6C7D2"),
                Color.FromArgb(active ? "#00CAE4" : "#526772"));
            _cells[i].StrokeThickness = active ? 2 : 1;
        }
    }
}

public sealed class PinUnlockPage : ContentPage
{
    private readonly PinCodeInput _pin;
    private CancellationTokenSource? _focusCancellation;
    private Window? _focusWindow;
    public static PinCodeInput PinEntry(string placeholder) => new(placeholder);

    public PinUnlockPage(Action unlocked)
    {
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        // Guards QuickSubmit against a second submission while verification is still awaited; it
        // is reset in the finally block.
        var busy = false;
        _pin = PinEntry(L.Get("S0056"));
        Loaded += (_, _) => QueuePinFocus();
        var status = DocumentUi.Text(L.Get("S0182"), 13, semibold: true);
        status.HorizontalTextAlignment = TextAlignment.Center;
        status.MinimumHeightRequest = 40;
        async void QuickSubmit()
        {
            // Submission only continues when AppPin.Valid accepts the current text and no earlier
            // attempt is still running.
            if (busy || !AppPin.Valid(_pin.Text))
            {
                return;
            }

            busy = true;
            var pinPage = (VerticalStackLayout)Content;
            pinPage.IsEnabled = false;
            status.Text = L.Get("S1298");
            // This snapshot is compared after verification; a different value means the lock state
            // moved on during the await.
            var unlockStart = AppLock.BackgroundVersion;
            var submittedPin = _pin.Text ?? "";
            _pin.Text = ""; // efface sans relancer un second contrôle à 6 chiffres
            try
            {
                await AppPin.VerifyAsync(submittedPin);
                // Si un contrôle externe/sauvegarde a repris entre l'envoi et la
                // réponse, garder l'écran verrouillé sans message d'erreur.
                if (unlockStart == AppLock.BackgroundVersion)
                {
                    unlocked();
                }
                else
                {
                    status.Text = L.Get("S0186");
                }
            }
            catch (Exception ex)
            {
                // Only an InvalidOperationException has its message shown to the user; any other
                // failure shows a fixed localized text.
                status.Text = ex is InvalidOperationException
                    ? ex.Message : L.Get("S0792");
            }
            finally
            {
                busy = false;
                pinPage.IsEnabled = true;
                // The input was cleared before verifying, so focus is requested again to let the
                // user type the next attempt straight away.
                QueuePinFocus();
            }
        }

        var body = new VerticalStackLayout
        {
            Padding = 24,
            Spacing = 20,
            MaximumWidthRequest = 380,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        body.Add(new Image
        {
            Source = "sovalogo.png",
            WidthRequest = 80,
            HeightRequest = 80,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });
        var heading = DocumentUi.Text(L.Get("S0275"), 22, true);
        heading.HorizontalTextAlignment = TextAlignment.Center;
        body.Add(heading);
        body.Add(_pin);
        body.Add(status);
        _pin.ValueChanged += (_, _) =>
        {
            // ValueChanged fires after filtering, so a length of 6 means six digits and triggers
            // the automatic submit.
            if (_pin.Text.Length == 6)
            {
                QuickSubmit();
            }
        };
        Content = body;
    }

    /// <summary>
    /// Does nothing unless this page is loaded and is the window's current page.
    /// </summary>
    private void QueuePinFocus()
    {
        if (!IsLoaded || Window?.Page != this)
        {
            return;
        }

        // Cancelling the previous token drops a focus request that was dispatched but has not run
        // yet, so only the latest request takes effect.
        _focusCancellation?.Cancel();
        _focusCancellation?.Dispose();
        _focusCancellation = new CancellationTokenSource();
        var token = _focusCancellation.Token;
        Dispatcher.Dispatch(async () =>
        {
            // Rechecked when the dispatched action runs, because the page may have been replaced
            // or the request cancelled since it was queued.
            if (!token.IsCancellationRequested && Window?.Page == this)
            {
                await _pin.FocusInputAsync(token);
            }
        });
    }

    private void OnWindowActive(object? sender, EventArgs e) => QueuePinFocus();

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The window is stored so that OnDisappearing unsubscribes from the same instance it
        // subscribed to, even if Window has changed by then.
        _focusWindow = Window;
        if (_focusWindow is not null)
        {
            _focusWindow.Activated += OnWindowActive;
            _focusWindow.Resumed += OnWindowActive;
        }
        QueuePinFocus();
    }

    protected override void OnDisappearing()
    {
        // Stops any queued focus request from focusing the input after the page has gone.
        _focusCancellation?.Cancel();
        if (_focusWindow is not null)
        {
            _focusWindow.Activated -= OnWindowActive;
            _focusWindow.Resumed -= OnWindowActive;
            _focusWindow = null;
        }
        _pin.ReleaseFocus();
        base.OnDisappearing();
    }

    /// <summary>
    /// Returning true consumes the hardware back press, so it cannot navigate away from the lock
    /// screen.
    /// </summary>
    protected override bool OnBackButtonPressed() => true;
}
