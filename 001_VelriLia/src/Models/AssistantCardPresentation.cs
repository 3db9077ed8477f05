/*
 * Builds the rows an assistant plan's card shows and rewrites a plan's date parameters. Rows folds
 * any of the three period keys into one leading "period" row when the command's keys include
 * "dateFrom", then lists the remaining parameters with caption and display text. ChangePeriod
 * removes the old period keys before writing new ones as yyyy-MM-dd.
 */
using System.Globalization;
using System.Text.Json;

namespace VelriLia.Models;

/// <summary>How an assistant plan shows on its card: one row per parameter, with a search's dates
/// joined into one "period" row.</summary>
public static class AssistantCardPresentation
{
    public sealed record Row(string Key, string Label, string Value);

    static readonly string[] PeriodKeys = ["date", "dateFrom", "dateTo"];

    public static bool IsCreation(AssistantPlan plan) => plan.Command is "create_note" or "create_task";

    static bool HasPeriod(AssistantPlan plan) => AssistantParameters.Keys(plan.Command).Contains("dateFrom");

    public static IEnumerable<Row> Rows(AssistantPlan plan)
    {
        if (plan.Parameters.ValueKind != JsonValueKind.Object) yield break;
        var period = HasPeriod(plan);
        if (period && (plan.Date("date") ?? plan.Date("dateFrom") ?? plan.Date("dateTo")) is not null)
        {
            var from = plan.Date("date") ?? plan.Date("dateFrom");
            // A single "date" fills both ends, so it shows as one day; with only dateFrom the row
            // reads that day, then " – …".
            var to = plan.Date("date") ?? plan.Date("dateTo");
            yield return new("period", Services.L.Get("S1095"), from == to
                ? Day(from) : Day(from) + " – " + Day(to));
        }
        // Period keys are skipped whenever the command has a period, even if no period row was
        // added.
        foreach (var parameter in plan.Parameters.EnumerateObject())
            if (!period || !PeriodKeys.Contains(parameter.Name))
                yield return new(parameter.Name, AssistantPlan.Caption(parameter.Name), AssistantPlan.Display(parameter.Value));
    }

    static string Day(DateTime? date) => date?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "…";

    /// <summary>Sets the period of a plan: no dates clear it, one day becomes "date" where the
    /// command has it, otherwise the two ends are set.</summary>
    public static AssistantPlan ChangePeriod(AssistantPlan plan, DateTime? from, DateTime? to)
    {
        var keys = AssistantParameters.Keys(plan.Command);
        // Clearing first keeps an old "date" from lingering beside new dateFrom/dateTo values.
        foreach (var key in PeriodKeys)
            if (keys.Contains(key) && plan.Parameters.TryGetProperty(key, out _))
                plan = AssistantParameters.Change(plan, key, null);
        string? Text(DateTime? date) => date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (from is null && to is null) return plan;
        // Only reached with both ends set on the same day, since one null end never equals a set
        // one.
        if (from?.Date == to?.Date && keys.Contains("date")) return AssistantParameters.Change(plan, "date", Text(from));
        if (from is not null) plan = AssistantParameters.Change(plan, "dateFrom", Text(from));
        return to is null ? plan : AssistantParameters.Change(plan, "dateTo", Text(to));
    }
}
