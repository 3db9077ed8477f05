/*
 * Shows one of three bundled legal texts (terms, privacy or consent) as a modal page. The
 * constructor builds a header with a back button and a scrolling column holding a loading label.
 * The JSON file is read only when the Loaded event fires, deserialized into LegalDocument and
 * LegalSection, and rendered as a version line plus one heading and body per section. Load
 * failures change the label text and are logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using VelriLia.Services;

namespace VelriLia.Views;

public sealed class LegalDocumentPage : ContentPage
{
    public LegalDocumentPage(bool privacy, bool consent = false)
    {
        // Consent takes precedence over privacy, so (true, true) gives the consent title; the file
        // name is chosen in the same order.
        var title = consent ? L.Get("S1469") : privacy ? L.Get("S0924") : L.Get("S1221");
        Title = title;
        Shell.SetNavBarIsVisible(this, false);
        DocumentUi.Surface(this);
        var root = new Grid { RowDefinitions = new RowDefinitionCollection { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(40), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6,
            Padding = DocumentUi.PageHeaderPadding
        };
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () => await Navigation.PopModalAsync()));
        header.Add(DocumentUi.PageTitle(title), 1);
        root.Add(header);
        var content = new VerticalStackLayout
        {
            Padding = new Thickness(22, 12, 22, 24),
            Spacing = 12
        };
        var loading = DocumentUi.Text(L.Get("S0448"), 14, dim: true);
        content.Add(loading);
        root.Add(new ScrollView { Content = content }, 0, 1);
        Content = root;
        // Loaded can fire more than once, and without this guard the sections would be appended
        // again.
        var loaded = false;
        Loaded += async (_, _) =>
        {
            if (loaded)
                return;
            loaded = true;
            try
            {
                var resource = consent ? "consent" : privacy ? "privacy" : "terms";
                await using var stream = await FileSystem.OpenAppPackageFileAsync($"Legal/{resource}.json");
                var document = await JsonSerializer.DeserializeAsync<LegalDocument>(stream)
                    ?? throw new InvalidDataException("Empty legal document");
                // The loading label stays until parsing succeeds, so an error while opening or
                // parsing the file shows its message in place.
                content.Clear();
                content.Add(DocumentUi.Text(L.F("S1346", document.Version), 12, dim: true));
                // The privacy page (true, false) links to consent (true, true), and the consent
                // page links back to privacy.
                if (privacy)
                    content.Add(DocumentUi.Button(consent ? L.Get("S1216") : L.Get("S0963"),
                        async () => await Navigation.PushModalAsync(new LegalDocumentPage(true, !consent))));
                foreach (var section in document.Sections)
                {
                    var heading = DocumentUi.Text(section.Title, 16, bold: true);
                    heading.Margin = new Thickness(0, 12, 0, 0);
                    content.Add(heading);
                    content.Add(DocumentUi.Text(section.Text, 14));
                }
            }
            catch (Exception ex)
            {
                loading.Text = L.Get("S0759");
                await ErrorLogService.LogAsync(ex, "legal.document.load");
            }
        };
    }

    /// <summary>
    /// Default JsonSerializer options match JSON keys to these names case-sensitively, and keys
    /// that are missing keep the empty defaults.
    /// </summary>
    public sealed class LegalDocument
    {
        public string Title { get; set; } = "";
        public string Version { get; set; } = "";
        public List<LegalSection> Sections { get; set; } = new();
    }

    public sealed class LegalSection
    {
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
