namespace VelriLia.Services;

/// <summary>Services shared by the pages of one app session.</summary>
public sealed class ProductSession
{
    public static ProductSession Current { get; } = new();
    readonly Lazy<CalendarService> _calendar = new(() => new CalendarService());
    public CalendarService CalendarService => _calendar.Value;
}
