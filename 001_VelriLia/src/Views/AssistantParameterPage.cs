/*
 * Shows a modal page for editing one parameter of an AssistantPlan and returns the changed plan,
 * or null on cancel, through the awaitable Result task. The constructor picks an editor by key:
 * two date pickers for "period", one for date keys, a picker for boolean, choice, group, account
 * or ruleFolder keys, and a text editor otherwise. Each branch sets a read delegate that the save
 * button calls. Save, clear and cancel all go through FinishAsync, which pops the modal once and
 * then completes the task. OnDisappearing completes it with null when the page closes any other
 * way.
 */
using System.Globalization;
using System.Text.Json;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class AssistantParameterPage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously, so the awaiting caller does not resume inline inside
    /// TrySetResult, in the middle of a button callback.
    /// </summary>
    private readonly TaskCompletionSource<AssistantPlan?> _result = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<AssistantPlan?> Result => _result.Task;

    public AssistantParameterPage(AssistantPlan plan, string key, string[] choices)
    {
        DocumentUi.Surface(this);
        Shell.SetNavBarIsVisible(this, false);
        var content = new VerticalStackLayout { Padding = DocumentUi.PageHeaderPadding, Spacing = 14 };
        content.Add(DocumentUi.PageTitle(key == "period"
            ? L.Get("S1095")
            : AssistantParameters.Label(key)));
        content.Add(DocumentUi.Text(
            key == "period" ? L.Get("S0895") : AssistantParameters.Description(key, plan.Command),
            13,
            wrap: true));
        var error = DocumentUi.Text("", 13);
        error.TextColor = Colors.IndianRed;
        error.IsVisible = false;
        // Holds the existing value as text, or an empty string when the plan lacks the key; it
        // preselects the picker and fills the editor.
        var current = plan.Parameters.TryGetProperty(key, out var old) ? old.ToString() : "";
        Func<string?> read;
        // Only the period branch sets this; when set, its plan replaces the
        // AssistantParameters.Change result on save.
        Func<AssistantPlan>? changePeriod = null;
        if (key == "period")
        {
            var from = new DatePicker
            {
                Date = plan.Date("date") ?? plan.Date("dateFrom") ?? DateTime.Today,
                MinimumDate = new DateTime(1900, 1, 1),
                MaximumDate = new DateTime(2100, 12, 31),
                Format = "dd.MM.yyyy"
            };
            var to = new DatePicker
            {
                Date = plan.Date("date") ?? plan.Date("dateTo") ?? from.Date,
                MinimumDate = new DateTime(1900, 1, 1),
                MaximumDate = new DateTime(2100, 12, 31),
                Format = "dd.MM.yyyy"
            };
            content.Add(DocumentUi.Text(L.Get("S1350"), 13, true));
            content.Add(DocumentUi.Card(from, new Thickness(10, 4)));
            content.Add(DocumentUi.Text(L.Get("S1114"), 13, true));
            content.Add(DocumentUi.Card(to, new Thickness(10, 4)));
            // Returns a constant only so the null check on save passes; the actual dates come from
            // changePeriod.
            read = () => "period";
            changePeriod = () => AssistantCardPresentation.ChangePeriod(plan, from.Date, to.Date);
        }
        else if (AssistantParameters.IsDate(key))
        {
            var date = new DatePicker
            {
                Date = plan.Date(key) ?? DateTime.Today,
                MinimumDate = new DateTime(1900, 1, 1),
                MaximumDate = new DateTime(2100, 12, 31),
                Format = "dd.MM.yyyy"
            };
            content.Add(DocumentUi.Card(date, new Thickness(10, 4)));
            // Formats the date as year-month-day with invariant digits, whatever the device
            // culture.
            read = () => date.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        else if (choices.Length > 0 || AssistantParameters.IsBoolean(key)
                                    || key is "group" or "account" or "ruleFolder")
        {
            // Boolean keys ignore the supplied choices and always offer "true" and "false", shown
            // with localized labels.
            var values = AssistantParameters.IsBoolean(key) ? ["true", "false"] : choices;
            var picker = new Picker
            {
                Title = L.Get("S0290"),
                ItemsSource = values.Select(v =>
                    v == "true" ? L.Get("S0349")
                    : v == "false" ? L.Get("S0861")
                    : AssistantPlan.Display(JsonSerializer.SerializeToElement(v))).ToArray()
            };
            // A case-insensitive match selects the current value; with no match FindIndex gives
            // -1, nothing is selected, read returns null and saving shows an error.
            picker.SelectedIndex = Array.FindIndex(values, v => v.Equals(current, StringComparison.OrdinalIgnoreCase));
            content.Add(DocumentUi.Card(picker, new Thickness(10, 4)));
            read = () => picker.SelectedIndex >= 0 ? values[picker.SelectedIndex] : null;
            // An empty list leaves the picker with nothing to choose, so an explanatory message is
            // added.
            if (values.Length == 0)
                content.Add(DocumentUi.Text(L.Get("S0865"), 13, wrap: true));
        }
        else
        {
            // Word-list parameters are edited as one comma-separated line.
            if (AssistantParameters.IsWords(key)) current = string.Join(", ", plan.Words(key));
            var input = new Editor
            {
                Text = current,
                Placeholder = AssistantParameters.IsWords(key)
                    ? L.Get("S1437")
                    : L.Get("S0196"),
                AutoSize = EditorAutoSizeOption.TextChanges,
                MinimumHeightRequest = 60,
                MaximumHeightRequest = 220,
                MaxLength = 2000
            };
            input.Keyboard = AssistantParameters.IsNumber(key) ? Keyboard.Numeric : Keyboard.Default;
            input.SetAppThemeColor(Editor.TextColorProperty, Colors.Black, Colors.White);
            content.Add(DocumentUi.Card(input, new Thickness(10, 4)));
            read = () => input.Text;
        }
        content.Add(error);
        content.Add(DocumentUi.Button(L.Get("S1272"), async () =>
        {
            try
            {
                // A null read becomes an InvalidOperationException. The catch below also handles
                // that type when thrown by Change or ChangePeriod, and shows the message while the
                // page stays open.
                var replacement = read() ?? throw new InvalidOperationException(L.Get("S0292"));
                await FinishAsync(changePeriod?.Invoke() ?? AssistantParameters.Change(plan, key, replacement));
            }
            catch (InvalidOperationException ex)
            {
                error.Text = ex.Message;
                error.IsVisible = true;
            }
        }));
        // Only optional parameters get a clear button, which passes null instead of a value.
        if (!AssistantParameters.IsRequired(plan, key))
            content.Add(DocumentUi.Button(L.Get("S1558"), async () => await FinishAsync(key == "period"
                    ? AssistantCardPresentation.ChangePeriod(plan, null, null)
                    : AssistantParameters.Change(plan, key, null)),
                false));
        content.Add(DocumentUi.Button(L.Get("S0994"), async () => await FinishAsync(null), false));
        Content = new ScrollView { Content = content };
    }

    /// <summary>
    /// Blocks repeated taps and tells OnDisappearing that FinishAsync started the close.
    /// </summary>
    private bool _closing;

    private async Task FinishAsync(AssistantPlan? value)
    {
        if (_closing) return;
        _closing = true;
        try
        {
            // The modal is popped before the result is set, so the caller resumes after the page
            // is gone; if popping fails, the flag is reset and the task completes with null.
            await Navigation.PopModalAsync();
            _result.TrySetResult(value);
        }
        catch
        {
            _closing = false;
            _result.TrySetResult(null);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Covers closes that bypass the buttons, such as a back gesture, so an awaiting caller
        // still gets null.
        if (!_closing)
            _result.TrySetResult(null);
    }
}
