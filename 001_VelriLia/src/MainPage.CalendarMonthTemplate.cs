namespace VelriLia;

public partial class MainPage
{
    /// <summary>Row template of the month picker; its rows read theme colours from the owning page.</summary>
    private sealed partial class CalendarMonthTemplate(MainPage page)
    {
        private readonly MainPage page = page;
    }
}
