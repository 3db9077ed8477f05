/*
 * Holds the chosen amounts for a subscription and derives each cost and the total from them. The
 * setters clamp and round their input, so the costs never see negative counts or counts past their
 * caps.
 */
namespace VelriLia.Models;

/// <summary>Estimates a subscription billed per assistant request, extra cloud storage, development support and priority options.</summary>
public sealed class SubscriptionEstimate
{
    public const int RequestStep = 10;
    /// <summary>Optional development support may be entered to any amount up to int.MaxValue.</summary>
    public const int MaximumDevelopmentSupport = int.MaxValue, MaximumAssistantRequests = 300, MaximumYandexMessages = 1000, DevelopmentSupportStep = 10, FreeStorageGb = 5;
    public const decimal AssistantRequestPrice = 1m, YandexMessagePrice = 3m, ExtraStorageGbPrice = 3m, PriorityPrice = 50m;
    public const bool YandexAvailable = false;

    /// <summary>
    /// The value is clamped, then rounded down to a multiple of RequestStep: 305 becomes 300, 47
    /// becomes 40 and -5 becomes 0.
    /// </summary>
    public int AssistantRequests { get => _assistantRequests; set => _assistantRequests = Math.Clamp(value, 0, MaximumAssistantRequests) / RequestStep * RequestStep; }
    public int YandexMessages { get => _yandexMessages; set => _yandexMessages = Math.Clamp(value, 0, MaximumYandexMessages) / RequestStep * RequestStep; }
    public int ExtraStorageGb { get => _extraStorageGb; set => _extraStorageGb = Math.Max(0, value); }
    public int DevelopmentSupportRubles { get => _developmentSupportRubles; set => _developmentSupportRubles = Math.Clamp(value, 0, MaximumDevelopmentSupport); }
    public bool TranslationPriority { get; set; }
    public bool AntivirusPriority { get; set; }
    public bool PreviewPriority { get; set; }

    /// <summary>
    /// The sum is widened to long so that 5 plus int.MaxValue extra gigabytes does not wrap.
    /// </summary>
    public long TotalStorageGb => (long)FreeStorageGb + ExtraStorageGb;
    public decimal AssistantCost => AssistantRequests * AssistantRequestPrice;
    /// <summary>
    /// This stays zero while YandexAvailable is false, whatever YandexMessages holds.
    /// </summary>
    public decimal YandexCost => YandexAvailable ? YandexMessages * YandexMessagePrice : 0m;
    public decimal StorageCost => ExtraStorageGb * ExtraStorageGbPrice;
    /// <summary>
    /// Each priority flag adds PriorityPrice. For example, 100 requests, 2 extra GB and one flag
    /// total 100 + 6 + 50 = 156.
    /// </summary>
    public decimal Total => DevelopmentSupportRubles + AssistantCost + YandexCost + StorageCost + PriorityPrice * ((TranslationPriority ? 1 : 0) + (AntivirusPriority ? 1 : 0) + (PreviewPriority ? 1 : 0));

    int _assistantRequests;
    int _yandexMessages;
    int _extraStorageGb;
    int _developmentSupportRubles;
}
