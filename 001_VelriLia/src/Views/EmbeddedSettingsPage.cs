using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>
/// Basis für Einstellungsseiten, die wahlweise als eigenständige Seite oder im
/// Master-Detail-Bereich hinter den Kategorie-Kacheln angezeigt werden.
/// </summary>
public abstract class EmbeddedSettingsPage : ContentPage
{
    private INavigation? _embeddedNavigation;
    private Page? _dialogOwner;
    private View? _header;
    private Func<Task>? _closeEmbedded;

    /// <summary>
    /// Navigation der Seite, in die der Inhalt eingebettet wurde;
    /// andernfalls die eigene Navigation.
    /// </summary>
    protected INavigation ActiveNavigation => _embeddedNavigation ?? Navigation;

    /// <summary>Modaler Besitzer für Dateidialoge.</summary>
    protected Page DialogOwner => _dialogOwner ?? this;

    /// <summary>
    /// Gibt an, ob die Inhalte in den Einstellungsbereich der Startseite eingebettet sind.
    /// </summary>
    protected bool IsEmbedded => _embeddedNavigation is not null;

    /// <summary>
    /// Registriert einen Seitenkopf, der beim Einbetten ausgeblendet
    /// und von der übergeordneten Startseite übernommen wird.
    /// </summary>
    protected void RegisterHeader(View header) => _header = header;

    /// <summary>
    /// Löst die Inhaltshierarchie zum Einbetten aus der Seite und gibt sie zurück.
    /// </summary>
    internal View TakeContent(INavigation navigation, Page dialogOwner, Func<Task> close)
    {
        _embeddedNavigation = navigation;
        _dialogOwner = dialogOwner;
        _closeEmbedded = close;
        // The header is hidden because the embedding page shows its own header.
        if (_header is not null) _header.IsVisible = false;
        // Dieselbe Instanz darf nacheinander in verschiedenen Einstellungsbereichen
        // verwendet werden. Deshalb darf kein bereits entferntes Elternelement zurückbleiben.
        var content = Content ?? throw new InvalidOperationException("Settings page has no content.");
        // Size limits from standalone mode, such as the 480 maximum width, are lifted so the
        // content fills the host area.
        content.WidthRequest = -1;
        content.MaximumWidthRequest = double.PositiveInfinity;
        content.HorizontalOptions = LayoutOptions.Fill;
        // Detaching the content from this page lets it be added to another parent; after this the
        // page has no content of its own, and a second call throws.
        Content = null;
        return content;
    }

    /// <summary>
    /// Schließt eine eigenständige Seite, springt im eingebetteten Modus aber zurück zur Startseite.
    /// </summary>
    protected Task CloseSettingsAsync() => IsEmbedded ? (_closeEmbedded?.Invoke() ?? Task.CompletedTask) : ActiveNavigation.PopModalAsync();

    /// <summary>
    /// Hooks with no effect by default, for subclasses that react to being shown or hidden in the
    /// embedded area.
    /// </summary>
    internal virtual Task ActivateEmbeddedAsync() => Task.CompletedTask;
    internal virtual void DeactivateEmbedded() { }
}
