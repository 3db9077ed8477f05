namespace VelriLia.Models;

/// <summary>
/// A translated body. Remaining is the translation quota left, when the engine reports one.
/// </summary>
public sealed record MailTranslationResult(string Text, string SourceLanguage, string TargetLanguage, MailTranslationEngine Engine, int? Remaining = null);
