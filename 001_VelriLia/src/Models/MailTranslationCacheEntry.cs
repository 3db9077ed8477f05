using SQLite;

namespace VelriLia.Models;

/// <summary>
/// A stored translation, keyed by message, language pair and engine.
/// </summary>
public sealed class MailTranslationCacheEntry
{
    [PrimaryKey] public string CacheKey { get; set; } = string.Empty;
    [Indexed] public string MessageKey { get; set; } = string.Empty;
    public string SourceLanguage { get; set; } = string.Empty;
    public string TargetLanguage { get; set; } = string.Empty;
    public string Engine { get; set; } = string.Empty;
    public string TranslatedText { get; set; } = string.Empty;
    public long UpdatedUtcTicks { get; set; }
}
