using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using VelriLia.Services;

namespace VelriLia.Views;

internal static class AppDialogs
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Action? _dismiss;
    internal static bool IsOpen => _dismiss is not null;

    public static bool Dismiss()
    {
        if (_dismiss is null)
            return false;
        _dismiss();
        return true;
    }

    public static async Task<bool> AlertAsync(Page owner, string title, string message,
        string accept, string cancel)
        => await Show(owner, title, message, accept, cancel) == accept;

    public static async Task AlertAsync(Page owner, string title, string message, string cancel)
        => await Show(owner, title, message, cancel, null);

    public static Task<string?> PromptAsync(Page owner, string title, string message,
        string? accept = null, string? cancel = null, string? placeholder = null,
        int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
        => Show(owner, title, message, accept ?? L.Get("S0894"), cancel ?? L.Get("S0994"),
            new Entry
            {
                Text = initialValue,
                Placeholder = placeholder,
                MaxLength = maxLength < 0 ? int.MaxValue : maxLength,
                Keyboard = keyboard ?? Keyboard.Default,
                FontSize = 14
            });

    public static async Task<string?> ActionSheetAsync(Page owner, string title,
        string? cancel, string? destruction, params string?[] buttons)
        => await Show(owner, title, "", null, cancel, null, buttons, destruction) ?? cancel;

    public static async Task<bool> YandexConsentAsync(Page owner)
        => await Show(owner, L.Get("S0280"), L.Get("S0078"), L.Get("S1468"), L.Get("S0994"), consent: true)
           == L.Get("S1468");

    public static async Task<bool> VkConsentAsync(Page owner)
        => await Show(owner, "Вход через VK ID", "VK передаст ElraTra ID идентификатор аккаунта и email. " +
            "Пароль VK вводится только на сайте VK. Доступ к сообщениям, друзьям и другим данным профиля не " +
            "запрашивается. Разрешите передачу этих данных для входа и привязки аккаунта.",
            "Продолжить через VK ID", L.Get("S0994"), consent: true) == "Продолжить через VK ID";

    public static async Task<(bool Accepted, bool Optional)> ConfirmWithOptionAsync(Page owner, string title,
        string message, string option, string accept, string cancel)
    {
        var check = new CheckBox { IsChecked = false, Color = ThemeService.Accent, VerticalOptions = LayoutOptions.Center };
        var result = await Show(owner, title, message, accept, cancel, optionCheck: check, optionText: option);
        return (result == accept, check.IsChecked);
    }

    internal sealed record MoveFolder(string Name, int? LocalId = null);

    internal static async Task<(MoveFolder Folder, bool RememberRule)?> MoveAsync(Page owner,
        Func<bool, CancellationToken, Task<IReadOnlyList<MoveFolder>>> load)
    {
        using var lifetime = new CancellationTokenSource();
        var check = new CheckBox { Color = ThemeService.Accent };
        MoveFolder? selected = null;
        var status = DocumentUi.Text("", 12, secondary: true); status.IsVisible = false;
        var spinner = new ActivityIndicator { Color = ThemeService.Accent, WidthRequest = 18, HeightRequest = 18, VerticalOptions = LayoutOptions.Center };
        var options = new VerticalStackLayout { Spacing = 2 };
        var popup = new Border
        {
            Padding = 6,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            IsVisible = false,
            Content = new ScrollView { Content = options, MaximumHeightRequest = 210 }
        };
        popup.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#EFF8FD"),
            Color.FromArgb("#2D3E4A"));
        popup.Shadow = new Shadow
        {
            Brush = Brush.Black,
            Opacity = 0.25f,
            Radius = 12,
            Offset = new Point(0, 4)
        };
        var overlay = new AbsoluteLayout { IsVisible = false, ZIndex = 10 };
        var backdrop = new BoxView { Color = Colors.Transparent };
        AbsoluteLayout.SetLayoutFlags(backdrop, AbsoluteLayoutFlags.All);
        AbsoluteLayout.SetLayoutBounds(backdrop, new Rect(0, 0, 1, 1));
        overlay.Add(backdrop);
        overlay.Add(popup);
        var caption = DocumentUi.Text(L.Get("S0616"));
        var arrow = new ThinIconView { Icon = ThinIcon.ChevronDown, WidthRequest = 18, HeightRequest = 18, IconColor = ThemeService.Muted };
        void Close() { overlay.IsVisible = popup.IsVisible = false; arrow.Rotation = 0; }
        Grid? dialogHost = null;
        var fieldContent = new Grid
        {
            ColumnDefinitions = new() { new(GridLength.Star), new(24) },
            Padding = new(10, 0),
            HeightRequest = 42
        };
        caption.VerticalOptions = arrow.VerticalOptions = LayoutOptions.Center;
        fieldContent.Add(caption);
        fieldContent.Add(arrow, 1);
        fieldContent.Add(spinner, 1);
        var field = new Border
        {
            Content = fieldContent, Stroke = Color.FromArgb("#526772"), StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 }
        };
        void Position()
        {
            if (dialogHost is null || field.Width <= 0 || options.Children.Count == 0)
                return;
            double x = 0, y = 0;
            Element? current = field;
            while (current is not null && current != dialogHost)
            {
                if (current is VisualElement visual)
                { x += visual.X; y += visual.Y; }
                current = current.Parent;
                if (current is ScrollView scroll) { x -= scroll.ScrollX; y -= scroll.ScrollY; }
            }
            var height = Math.Min(222, options.Children.Count * 44d + 10);
            height = Math.Min(height, Math.Max(42, dialogHost.Height - 16));
            var below = y + field.Height + 4;
            if (below + height > dialogHost.Height - 8) below = y - height - 4;
            below = Math.Clamp(below, 8, Math.Max(8, dialogHost.Height - height - 8));
            var width = Math.Min(field.Width, Math.Max(1, dialogHost.Width - 16));
            x = Math.Clamp(x, 8, Math.Max(8, dialogHost.Width - width - 8));
            AbsoluteLayout.SetLayoutBounds(popup, new Rect(x, below, width, height));
            overlay.IsVisible = popup.IsVisible = true;
            arrow.Rotation = 180;
        }
        field.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
        {
            if (overlay.IsVisible)
                Close();
            else
                Position();
        }) });
        backdrop.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(Close) });
        Button? confirm = null;

        void UpdateConfirm()
        {
            if (confirm is not null)
                confirm.IsEnabled = selected is not null && !spinner.IsRunning;
        }

        async Task Load()
        {
            field.IsEnabled = false;
            spinner.IsVisible = spinner.IsRunning = true;
            arrow.IsVisible = false;
            UpdateConfirm();
            try
            {
                var folders = await load(false, lifetime.Token);
                if (lifetime.IsCancellationRequested)
                    return;
                foreach (var folder in folders.Where(f => f.LocalId.HasValue))
                {
                    var option = SettingsSelectOption.Create(folder.Name, ThinIcon.RuleFolder, false,
                        () =>
                        {
                            selected = folder;
                            caption.Text = folder.Name;
                            foreach (var item in options.Children.OfType<Border>())
                            {
                                var match = Equals(item.BindingContext, folder);
                                item.BackgroundColor = match ? ThemeService.SelectionBackground : Colors.Transparent;
                                if (item.Content is Grid itemContent && itemContent.Children[2] is View mark) mark.IsVisible = match;
                            }
                            Close();
                            UpdateConfirm();
                        });
                    option.BindingContext = folder;
                    options.Add(option);
                }
                status.Text = options.Children.Count == 0 ? L.Get("MailFilterNoFolders") : "";
                status.IsVisible = options.Children.Count == 0;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
            catch (Exception ex)
            {
                if (!lifetime.IsCancellationRequested)
                {
                    status.Text = L.Get("S0749"); status.IsVisible = true;
                }
                await ErrorLogService.LogAsync(ex, "mail.move-folder-dialog");
            }
            finally
            {
                if (!lifetime.IsCancellationRequested)
                {
                    spinner.IsVisible = spinner.IsRunning = false;
                    arrow.IsVisible = true;
                    field.IsEnabled = options.Children.Count > 0;
                    UpdateConfirm();
                }
            }
        }

        var content = new VerticalStackLayout { Spacing = 8, Children = { field, status } };
        void Ready(Button button) { confirm = button; UpdateConfirm(); _ = Load(); }
        void AttachOverlay(Grid host)
        {
            dialogHost = host;
            host.Add(overlay);
            host.SizeChanged += (_, _) => Close();
        }
        try
        {
            var result = await Show(owner, L.Get("S1081"), "", L.Get("S1086"),
            L.Get("S0994"), optionCheck: check, optionText: L.Get("MailFilterOption"), extra: content,
            ready: Ready, compact: true, attachOverlay: AttachOverlay);
            return result == L.Get("S1086") && selected is not null ? (selected, check.IsChecked) : null;
        }
        finally
        {
            lifetime.Cancel();
        }
    }

    private static async Task<string?> Show(Page owner, string title, string message,
        string? accept, string? cancel, Entry? input = null, string?[]? choices = null,
        string? destruction = null, bool consent = false, CheckBox? optionCheck = null,
        string? optionText = null, View? extra = null, Action<Button>? ready = null,
        bool compact = false, Action<Grid>? attachOverlay = null)
    {
        var background = AppLock.BackgroundVersion;
        await Gate.WaitAsync();
        try
        {
            return await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var window = owner.Window;
            if (window is null || background != AppLock.BackgroundVersion)
                return null;
            // Диалог вкладывается в верхний ContentPage текущего окна.
            Page page = window.Page;
            if (page.Navigation.ModalStack.LastOrDefault() is Page modal)
                page = modal;
            if (page is NavigationPage navigation)
                page = navigation.CurrentPage;
            if (page is Shell shell)
                page = shell.CurrentPage;
            if (page is not ContentPage contentPage || contentPage.Content is not { } existing)
                return null;

            var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Finish(string? value) => completion.TrySetResult(value);
            void Completed(object? sender, EventArgs args) => Finish(input?.Text ?? "");
            if (input is not null)
            {
                input.ReturnType = ReturnType.Done;
                input.Completed += Completed;
            }
            _dismiss = () => Finish(null);

            var root = existing as Grid;
            if (root is null)
            {
                root = new Grid();
                contentPage.Content = null;
                root.Add(existing);
                contentPage.Content = root;
            }
            var disabled = root.Children.OfType<VisualElement>()
                .Where(view => view.IsVisible && view.IsEnabled)
                .Select(view => (view, view.IsEnabled)).ToArray();

            Button? primary = null;
            var host = new Grid { ZIndex = int.MaxValue };
            Grid.SetRowSpan(host, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(host, Math.Max(1, root.ColumnDefinitions.Count));
            var backdrop = new BoxView { Color = Color.FromArgb("#99070F16") };
            var dismiss = new TapGestureRecognizer();
            dismiss.Tapped += (_, _) => Finish(null);
            backdrop.GestureRecognizers.Add(dismiss);

            var body = new VerticalStackLayout { Spacing = compact ? 8 : 16 };
            if (!string.IsNullOrEmpty(message))
                body.Add(DocumentUi.Text(message, 14, secondary: true));
            if (input is not null)
            {
                input.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
                input.SetAppThemeColor(Entry.PlaceholderColorProperty,
                    Color.FromArgb("#617586"), Color.FromArgb("#8BA3B5"));
                input.BackgroundColor = Colors.Transparent;
                var box = new Border
                {
                    Padding = new Thickness(12, 4),
                    StrokeThickness = 1,
                    Stroke = Color.FromArgb("#526772"),
                    StrokeShape = new RoundRectangle { CornerRadius = 10 },
                    Content = input
                };
                body.Add(box);
            }
            if (consent)
            {
                // Юридический текст грузится только по явному запросу.
                var legal = new VerticalStackLayout { Spacing = 12, IsVisible = false };
                var link = new Button
                {
                    Text = L.Get("S1470"), FontSize = 13, Padding = 0,
                    BackgroundColor = Colors.Transparent, HorizontalOptions = LayoutOptions.Start
                };
                link.SetAppThemeColor(Microsoft.Maui.Controls.Button.TextColorProperty, Color.FromArgb("#0075A8"),
                    Color.FromArgb("#00CAE4"));
                link.Clicked += async (_, _) =>
                {
                    if (legal.Children.Count == 0)
                    {
                        link.IsEnabled = false;
                        try
                        {
                            await using var stream = await FileSystem.OpenAppPackageFileAsync("Legal/consent.json");
                            using var document = await JsonDocument.ParseAsync(stream);
                            foreach (var section in document.RootElement.GetProperty("Sections").EnumerateArray())
                            {
                                legal.Add(DocumentUi.Text(section.GetProperty("Title").GetString() ?? "",
                                    14, true));
                                legal.Add(DocumentUi.Text(section.GetProperty("Text").GetString() ?? "",
                                    13, secondary: true));
                            }
                        }
                        catch
                        {
                            legal.Add(DocumentUi.Text(L.Get("S0760"), 13, secondary: true));
                        }
                        finally
                        {
                            link.IsEnabled = true;
                        }
                    }
                    legal.IsVisible = !legal.IsVisible;
                };
                body.Add(link);
                body.Add(legal);
                body.Add(DocumentUi.Text(L.Get("S1309"), 12, secondary: true));
            }
            if (optionCheck is not null)
            {
                var row = new Grid
                {
                    ColumnDefinitions = { new(new GridLength(40)), new(GridLength.Star) },
                    ColumnSpacing = 6
                };
                if (compact)
                    row.HeightRequest = 42;
                row.Add(optionCheck);
                var label = DocumentUi.Text(optionText ?? "", 13);
                label.VerticalOptions = LayoutOptions.Center;
                var toggle = new TapGestureRecognizer();
                toggle.Tapped += (_, _) => optionCheck.IsChecked = !optionCheck.IsChecked;
                label.GestureRecognizers.Add(toggle);
                row.Add(label, 1, 0);
                body.Add(DocumentUi.Card(row, compact ? new Thickness(0) : new(8, 4)));
            }
            if (extra is not null)
                body.Add(extra);
            if (choices is not null)
            {
                foreach (var choice in choices)
                {
                    var btn = Button(choice, false, false, () => Finish(choice));
                    body.Add(btn);
                }
                if (destruction is not null)
                    body.Add(Button(destruction, true, true, () => Finish(destruction)));
            }

            var destructive = accept is not null
                && (accept.Contains(L.Get("S1572"), StringComparison.OrdinalIgnoreCase)
                    || accept.Contains(L.Get("S1784"), StringComparison.OrdinalIgnoreCase)
                    || accept.StartsWith(L.Get("S1030"), StringComparison.OrdinalIgnoreCase));

            var nav = new Grid
            {
                ColumnDefinitions = { new(GridLength.Star), new(32) },
                ColumnSpacing = 8
            };
            nav.Add(DocumentUi.Text(title, 20, bold: true));
            var close = new Button
            {
                Text = "×", FontSize = 25, Padding = 0, WidthRequest = 32, HeightRequest = 36,
                MinimumWidthRequest = 0, BackgroundColor = Colors.Transparent,
                TextColor = ThemeService.Text
            };
            close.Clicked += (_, _) => Finish(null);
            SemanticProperties.SetDescription(close, L.Get("S0464"));
            nav.Add(close, 1);

            var actions = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
            if (cancel is not null)
                actions.Add(Button(cancel, false, false, () => Finish(null)));
            if (accept is not null)
            {
                primary = Button(accept, true, destructive, () => Finish(input is not null ? input.Text ?? "" : accept));
                actions.Add(primary, cancel is not null ? 1 : 0);
            }
            var scroll = new ScrollView { Content = body, VerticalOptions = LayoutOptions.Start };
            var container = new VerticalStackLayout { Spacing = 12, Children = { nav, scroll, actions } };
            var card = new Border
            {
                Padding = new Thickness(16, 10, 16, 16), StrokeThickness = 1,
                Stroke = Color.FromArgb("#526772"),
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Content = container, HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Shadow = new Shadow { Brush = Brush.Black, Opacity = 0.28f, Radius = 24,
                    Offset = new Point(0, 8) }
            };
            DocumentUi.Surface(card, true);
            if (compact)
                card.Padding = 16;
            foreach (var item in disabled)
                item.view.IsEnabled = false;
            host.Add(backdrop);
            host.Add(card);
            root.Add(host);
            attachOverlay?.Invoke(host);

            void LayoutDialog(object? sender, EventArgs args)
            {
                var width = Math.Max(200, Math.Min(460, page.Width - 32));
                card.WidthRequest = width;
                scroll.MaximumHeightRequest = Math.Max(80, page.Height - 280);
                // Два действия на узком ПК/Android переносятся в отдельные строки и не сжимают друг друга.
                var stacked = width < 360 && accept is not null && accept.Length > 14;
                actions.ColumnDefinitions = !stacked && cancel is not null && accept is not null
                    ? new()
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(new GridLength(1.5, GridUnitType.Star))
                    }
                    : new() { new ColumnDefinition(GridLength.Star) };
                actions.RowDefinitions = !stacked
                    ? new() { new RowDefinition(GridLength.Auto) }
                    : new() { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) };
                if (primary is not null)
                {
                    Grid.SetColumn(primary, stacked || cancel is null ? 0 : 1);
                    Grid.SetRow(primary, stacked ? 1 : 0);
                }
            }
            page.SizeChanged += LayoutDialog;

            void Handler(object? sender, PropertyChangedEventArgs args)
            { if (args.PropertyName == nameof(Window.Page)) Finish(null); }
            void Disappeared(object? sender, EventArgs args) => Finish(null);
            window.PropertyChanged += Handler;
            page.Disappearing += Disappeared;

#if WINDOWS
            Microsoft.UI.Xaml.UIElement? native = null;
            Microsoft.UI.Xaml.Input.KeyEventHandler key = (_, e) =>
            {
                if (e.Key is Windows.System.VirtualKey.Escape)
                {
                    Finish(null);
                    e.Handled = true;
                }
            };
#endif
            try
            {
                LayoutDialog(null, EventArgs.Empty);
                await Task.Yield();
                if (primary is not null)
                    ready?.Invoke(primary);
#if WINDOWS
                native = host.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
                if (native is not null)
                    native.KeyDown += key;
#endif
                if (input is not null)
                    input.Focus();
                else
                    close.Focus();
                return await completion.Task;
            }
            finally
            {
#if WINDOWS
                if (native is not null)
                    native.KeyDown -= key;
#endif
                _dismiss = null;
                page.SizeChanged -= LayoutDialog;
                page.Disappearing -= Disappeared;
                window.PropertyChanged -= Handler;
                if (input is not null)
                {
                    input.Completed -= Completed;
                    input.Unfocus();
                }
                root.Remove(host);
                foreach (var item in disabled)
                    item.view.IsEnabled = item.IsEnabled;
            }
        });
        }
        finally
        {
            Gate.Release();
        }
    }

    private static Button Button(string text, bool primary, bool danger, Action clicked)
    {
        var btn = DocumentUi.Button(text, clicked, primary);
        btn.CornerRadius = 10;
        if (!primary)
        {
            btn.BorderWidth = 1;
            btn.BorderColor = Color.FromArgb("#526772");
        }
        if (danger)
        {
            btn.BackgroundColor = Color.FromArgb("#B83B4B");
            btn.TextColor = Colors.White;
        }
        return btn;
    }
}
