/*
 * Declares static data for the message detail view: a table of translation language codes paired
 * with display labels, and three bindable properties. The two visibility flags default to false.
 * The message property calls OnMessageChanged whenever its value changes.
 */
using System.Text.Json;
using System.IO;
using VelriLia.Services;
using VelriLia.Models;

namespace VelriLia.Views;

public partial class MessageDetailView : ContentView
{
    /// <summary>
    /// Only the first three labels come from L.Get and are resolved once, at type initialization;
    /// the rest are fixed strings.
    /// </summary>
    private static readonly (string Code, string Label)[] TranslationLanguages =
    [
        ("auto", L.Get("TranslationAutoShort")), ("ru", L.Get("TranslationRussian")), ("en", L.Get("TranslationEnglish")),
        ("de", "Deutsch"), ("fr", "Français"), ("es", "Español"), ("it", "Italiano"), ("pt", "Português"),
        ("zh", "中文"), ("ja", "日本語"), ("ko", "한국어"), ("tr", "Türkçe"), ("uk", "Українська"), ("pl", "Polski")];

    public static readonly BindableProperty ShowCloseButtonProperty = BindableProperty.Create(nameof(ShowCloseButton), typeof(bool), typeof(MessageDetailView), false, BindingMode.TwoWay);
    /// <summary>
    /// Defaults to null, so OnMessageChanged must cope with a missing message.
    /// </summary>
    public static readonly BindableProperty MessageProperty = BindableProperty.Create(nameof(Message), typeof(MailMessageSummary), typeof(MessageDetailView), null, BindingMode.TwoWay, propertyChanged: OnMessageChanged);
    public static readonly BindableProperty ShowBackButtonProperty = BindableProperty.Create(nameof(ShowBackButton), typeof(bool), typeof(MessageDetailView), false, BindingMode.TwoWay);
}
