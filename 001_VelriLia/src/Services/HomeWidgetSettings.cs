/*
 * Keeps the list of home-screen widget tiles as JSON in profile storage. Load and Save both pass
 * through Normalize, so stored and returned lists hold only mail or calendar tiles with usable
 * ids, known kinds and periods, and limits in range. Save then raises Changed for listeners.
 * Summary and PeriodName turn a tile's settings into localized display text.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace VelriLia.Services;

/// <summary>One configurable tile on the home screen.</summary>
public sealed record HomeWidget
{
    /// <summary>
    /// The id is 32 hex digits with no hyphens, fresh for each new tile.
    /// </summary>
    public string Id{get;init;}=Guid.NewGuid().ToString("N");
    public string Type{get;init;}="mail"; // mail | calendar
    public string Account{get;init;}="";
    public bool NotificationsOnly{get;init;}
    public bool ByAccount{get;init;}=true;
    public string Kind{get;init;}="all";     // calendar: all | task | note
    public string Period{get;init;}="day";   // day | week | month | upcoming
    public bool Expanded{get;init;}=true;
    public int Limit{get;init;}=5;
    public IReadOnlyList<string> SenderAddresses{get;init;}=[];
    // A widget limited to notification senders has no sender mode of its own.
    [System.Text.Json.Serialization.JsonIgnore]
    public MailWidgetSenderMode SenderMode=>NotificationsOnly?MailWidgetSenderMode.None:MailWidgetSenderMode.All;
}

public enum MailWidgetSenderMode{None,All}

/// <summary>Profile-scoped configuration for the home-screen widget tiles.</summary>
public static class HomeWidgetSettings
{
    private const string Key="home.widgets.v1";

    public static event Action? Changed;

    private static List<HomeWidget> Defaults()=>
    [
        new(){Id="default-mail"},
        new(){Id="default-calendar",Type="calendar"},
    ];

    public static List<HomeWidget> Normalize(IEnumerable<HomeWidget>? items)
    {
        var seen=new HashSet<string>();
        // Fields are repaired before duplicates are removed, so blank ids get fresh GUIDs first;
        // among equal ids the first wins, and at most 20 tiles remain. Example: Limit 0 becomes 1,
        // Limit 250 becomes 100, and Period "year" becomes "day".
        return (items??[]).Where(x=>x is not null&&x.Type is "mail" or "calendar").Select(x=>x with
        {
            Id=string.IsNullOrWhiteSpace(x.Id)?Guid.NewGuid().ToString("N"):x.Id,
            Account=x.Account??"",
            Kind=x.Kind is "task" or "note"?x.Kind:"all",
            Period=x.Period is "week" or "month" or "upcoming"?x.Period:"day",
            Limit=Math.Clamp(x.Limit,1,100),
        }).Where(x=>seen.Add(x.Id)).Take(20).ToList();
    }

    public static List<HomeWidget> Load()
    {
        try
        {
            var raw=ProfileStorage.Get(Key,"");
            // When nothing is stored, the two defaults are returned, and malformed JSON falls
            // through to the catch; a stored empty array stays empty.
            return raw.Length==0?Defaults():Normalize(JsonSerializer.Deserialize<List<HomeWidget>>(raw));
        }
        catch{return Defaults();}
    }

    public static void Save(IEnumerable<HomeWidget> items)
    {
        ProfileStorage.Set(Key,JsonSerializer.Serialize(Normalize(items)));
        Changed?.Invoke();
    }

    /// <summary>
    /// Any unrecognised period is shown with the day label.
    /// </summary>
    public static string PeriodName(string period)=>period switch
    {
        "week"=>L.Get("S0841"),
        "month"=>L.Get("S0643"),
        "upcoming"=>L.Get("S0262"),
        _=>L.Get("S0361"),
    };

    public static string Summary(HomeWidget item)
    {
        if(item.Type=="mail")return (item.Account.Length==0?L.Get("S0260"):item.Account)+" · "+(item.ByAccount?L.Get("S1770"):L.Get("S1743"));
        return PeriodName(item.Period)+" · "+(item.Kind=="task"?L.Get("S1732"):item.Kind=="note"?L.Get("S1734"):L.Get("S1725"))+" · "+(item.Expanded?L.Get("S1777"):L.Get("S1743"));
    }
}
