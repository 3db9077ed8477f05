using System.IO.Compression;
using VelriLia.Models;
using VelriLia.Services;

namespace VelriLia;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Geöffnetes Mail-Fenster: Provider, E-Mail-Adresse und die angezeigte Nachrichtenseite.
    /// </summary>
    private sealed record MailWindow(
        string ProviderName,
        string Email,
        VelriLia.Services.MailCacheService.MessagePage Page);

    /// <summary>
    /// TemplateSelector für Absender-Einträge: Gruppen (<see cref="MailSenderGroup"/>) bekommen das Gruppen-Template,
    /// Einzel-Absender bei aktiver Gruppierung das Kind-Template,
    /// Einzel-Absender ohne Gruppierung das normale DataTemplate.
    /// </summary>
    private sealed class LegacySenderTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate normal;
        private readonly DataTemplate child;
        private readonly DataTemplate group;
        /// <summary>
        /// This is read on every selection rather than stored as a bool, so a grouping change
        /// applies to templates chosen afterwards.
        /// </summary>
        private readonly Func<bool> enabled;

        /// <summary>
        /// All three templates should be non-null, because the selector hands them back unchecked.
        /// </summary>
        public LegacySenderTemplateSelector(DataTemplate normal, DataTemplate child, DataTemplate group, Func<bool> enabled)
        {
            this.normal = normal;
            this.child = child;
            this.group = group;
            this.enabled = enabled;
        }

        /// <summary>
        /// The group check comes first, so a MailSenderGroup always gets the group template, even
        /// when grouping is off. The flag is only asked for other items.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            => item is MailSenderGroup ? group : (enabled() ? child : normal);
    }
}
