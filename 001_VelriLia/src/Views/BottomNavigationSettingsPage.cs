/*
 * Lets the user reorder the sections of the bottom navigation by drag and drop and switch their
 * visibility, with a preview strip of the visible icons above the list. The page keeps a working
 * list of sections loaded from BottomNavigationSettings, and the list order is the navigation
 * order. A drag, a drop, a toggle or a reset changes that list. Each change then goes through
 * saving where needed and a full Render, which rebuilds the preview and every row from the list.
 * The drag source and the drop targets share the dragged section id through a field.
 */
using System;
using System.Collections.Generic;
using VelriLia.Behaviors;
using System.Linq;
using Colors = Microsoft.Maui.Graphics.Colors;
using Microsoft.Maui.Controls.Shapes;

using VelriLia.Services;

namespace VelriLia.Views;

/// <summary>
/// Kompakte Reihenfolge- und Sichtbarkeitsverwaltung der unteren Navigation.
/// </summary>
public sealed class BottomNavigationSettingsPage : EmbeddedSettingsPage
{
    /// <summary>
    /// Holds one row per section, with a separator between neighbouring rows; Render clears and
    /// refills it on every change.
    /// </summary>
    private readonly VerticalStackLayout _rows = new() { Spacing = 0 };
    private readonly ContentView _preview = new();
    /// <summary>
    /// Working copy whose order is the navigation order; rows, toggles and Move all change this
    /// list before it is saved.
    /// </summary>
    private List<NavigationSection> _sections = BottomNavigationSettings.Load().ToList();
    /// <summary>
    /// Id of the section being dragged, set in DragStarting and cleared in DropCompleted; drop
    /// targets read it instead of the data package, so a drag from outside the page leaves it null.
    /// </summary>
    private string? _draggedId;
    public BottomNavigationSettingsPage()
    {
        DocumentUi.Surface(this, false);
        Shell.SetNavBarIsVisible(this, false);
        NavigationPage.SetHasNavigationBar(this, false);

        var header = new Grid { Padding = DocumentUi.PageHeaderPadding, ColumnSpacing = 6, ColumnDefinitions = { new(40), new(GridLength.Star) } };
        // Registered so the header can be hidden when the page content is embedded in another
        // settings area.
        RegisterHeader(header);
        header.Add(DocumentUi.IconButton(ThinIcon.Back, L.Get("S0664"), async () =>
        {
            await CloseSettingsAsync();
        }));
        header.Add(DocumentUi.PageTitle(L.Get("S0878")), 1, 0);

        var body = new VerticalStackLayout { Padding = new(16, 4, 16, 20), Spacing = 12 };
        body.Add(DocumentUi.Text(L.Get("S1255"), 14, true));
        body.Add(DocumentUi.Card(_preview, new(6, 10, 6, 0)));
        body.Add(DocumentUi.Text(L.Get("S1093"), 13, muted: true));
        body.Add(DocumentUi.Card(_rows, new(10, 4)));
        body.Add(DocumentUi.Text(L.Get("S0700"), 12, muted: true));
        body.Add(DocumentUi.Button(L.Get("S0252"), () =>
        {
            // Resets the stored settings first, then reloads the list from them so the page shows
            // the restored order and visibility.
            BottomNavigationSettings.Reset();
            _sections = BottomNavigationSettings.Load().ToList();
            Render();
        }, false));

        var root = new Grid
        {
            MaximumWidthRequest = 480,
            HorizontalOptions = LayoutOptions.Start,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Star) }
        };
        root.Add(header);
        root.Add(new ScrollView { Content = body }, 0, 1);
        Content = root;
        // First build of preview and rows, after Content is set.
        Render();
    }

    private void Render()
    {
        // A new grid is built each time, with one star column per visible section, so four visible
        // sections share the width in quarters.
        var previewGrid = new Grid { ColumnSpacing = 0, HeightRequest = 54 };
        foreach (var item in _sections.Where(x => x.Visible).ToArray())
        {
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The icon goes into the column that was just added, at index Count - 1.
            previewGrid.Add(new VerticalStackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center,
                InputTransparent = true,
                Children =
                {
                    new ThinIconView
                    {
                        Icon = BottomNavigationLayout.Icon(item.Id),
                        IsNavigationIcon = true,
                        WidthRequest = 24,
                        HeightRequest = 24,
                        HorizontalOptions = LayoutOptions.Center,
                        IconColor = ThemeService.Muted
                    }
                }
            }, previewGrid.ColumnDefinitions.Count - 1);
        }
        _preview.Content = previewGrid;

        // Old rows are dropped together with their gesture handlers before new ones are built.
        _rows.Clear();
        for (var index = 0; index < _sections.Count; index++)
        {
            var item = _sections[index];
            var row = new Grid
            {
                ColumnDefinitions = { new(GridLength.Star), new(44) },
                ColumnSpacing = 6,
                Padding = new(0, 6),
                MinimumHeightRequest = 60
            };
            // Drag handle: grip icon, section icon and title; only this part starts a drag, while
            // the whole row accepts drops.
            var dragHandle = new Grid
            {
                ColumnDefinitions = { new(38), new(22), new(GridLength.Star) },
                ColumnSpacing = 8,
                BackgroundColor = Colors.Transparent,
                MinimumHeightRequest = 48,
                Children =
                {
                    new ThinIconView
                    {
                        Icon = ThinIcon.DragHandle, WidthRequest = 18, HeightRequest = 22,
                        HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Muted
                    }
                }
            };
            dragHandle.Add(new ThinIconView
            {
                Icon = BottomNavigationLayout.Icon(item.Id), WidthRequest = 20, HeightRequest = 20,
                VerticalOptions = LayoutOptions.Center, IconColor = ThemeService.Muted
            }, 1, 0);
            var titleLabel = DocumentUi.Text(item.Title);
            // Lets pointer input pass through the label to the handle, so pressing on the title
            // also starts a drag.
            titleLabel.InputTransparent = true;
            dragHandle.Add(titleLabel, 2, 0);
            SemanticProperties.SetDescription(dragHandle, L.Get("S1084") + item.Title);
            DragHover.Attach(dragHandle);
            var dragSource = new DragGestureRecognizer { CanDrag = true };
            // Records the id both in the field and in the data package; when platform arguments
            // are present, only Move is allowed and the title is set as text.
            dragSource.DragStarting += (_, args) =>
            {
                _draggedId = item.Id;
                args.Data.Properties["navigation-section"] = item.Id;
                args.Data.Text = item.Title;
                if (args.PlatformArgs is { } platform)
                {
                    platform.DragStartingEventArgs.AllowedOperations = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                    platform.DragStartingEventArgs.Data.SetText(item.Title);
                    platform.Handled = true;
                }
                // Dims the source row during the drag; DropCompleted restores full opacity and
                // clears the id.
                row.Opacity = 0.55;
            };
            dragSource.DropCompleted += (_, _) => { _draggedId = null; row.Opacity = 1; };
            dragHandle.GestureRecognizers.Add(dragSource);
            row.Add(dragHandle);

            var dropTarget = new DropGestureRecognizer { AllowDrop = true };
            dropTarget.DragOver += (_, args) =>
            {
                // Highlights a row only while another section is dragged over it, not the row
                // being dragged.
                if (_draggedId is not null && _draggedId != item.Id) row.BackgroundColor = ThemeService.SelectionBackground;
                if (args.PlatformArgs is { } platform)
                {
                    var dragArgs = platform.DragEventArgs;
                    // Drags that did not start on this page (id null) get no accepted operation,
                    // so the drop is refused.
                    dragArgs.AcceptedOperation = _draggedId is null ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.None : Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
                    dragArgs.DragUIOverride.IsCaptionVisible = false;
                    dragArgs.DragUIOverride.IsGlyphVisible = false;
                    platform.Handled = true;
                }
            };
            dropTarget.DragLeave += (_, _) => row.BackgroundColor = Colors.Transparent;
            dropTarget.Drop += (_, args) =>
            {
                row.BackgroundColor = Colors.Transparent;
                // The local copy keeps the id even if DropCompleted clears the field before the
                // dispatched callback runs.
                var id = _draggedId;
                // The target index is looked up by id when the drop happens, and Move runs later
                // through the dispatcher instead of inside the drop handler, so the rebuild of the
                // rows happens after the handler returns.
                if (id is not null) Dispatcher.Dispatch(() => Move(id, _sections.FindIndex(x => x.Id == item.Id)));
            };
            row.GestureRecognizers.Add(dropTarget);

            // The settings section gets a lock icon instead of a switch, so its visibility cannot
            // be changed here.
            if (item.Id == "settings")
            {
                // Einstellungen ist Systemnavigation und bleibt immer sichtbar.
                var lockIcon = new ThinIconView
                {
                    Icon = ThinIcon.Lock, WidthRequest = 22, HeightRequest = 22,
                    VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Center, IconColor = ThemeService.Muted
                };
                SemanticProperties.SetDescription(lockIcon, L.Get("S0699"));
                row.Add(lockIcon, 1, 0);
            }
            else
            {
                var toggle = new Switch
                {
                    IsToggled = item.Visible, WidthRequest = 44, MinimumWidthRequest = 0,
                    HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center,
                    OnColor = ThemeService.Accent
                };
                SemanticProperties.SetDescription(toggle, L.Get("S1214") + item.Title);
                toggle.Toggled += (_, args) =>
                {
                    // Looks the section up by id and replaces the record with a copy that has the
                    // new visibility, then saves.
                    var itemIndex = _sections.FindIndex(x => x.Id == item.Id);
                    _sections[itemIndex] = _sections[itemIndex] with { Visible = args.Value };
                    SaveAndRender();
                };
                row.Add(toggle, 1, 0);
            }
            _rows.Add(row);
            // Separators only between rows: n sections give n - 1 separators.
            if (index < _sections.Count - 1)
            {
                var separator = new BoxView { HeightRequest = 1, Margin = new(0, 0) };
                // First color for the light theme, second for the dark theme.
                separator.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#C6DCE8"), Color.FromArgb("#354B59"));
                _rows.Add(separator);
            }
        }
    }
    /// <summary>
    /// Removes the section and inserts it at the target index. With [a,b,c,d], moving a onto c
    /// gives [b,c,a,d] (after c), while moving d onto b gives [a,d,b,c] (before b). An unknown id,
    /// a target out of range or an unchanged position returns without saving.
    /// </summary>
    private void Move(string id, int target)
    {
        var current = _sections.FindIndex(x => x.Id == id);
        if (current < 0 || target < 0 || target >= _sections.Count || current == target) return;
        var item = _sections[current];
        _sections.RemoveAt(current);
        _sections.Insert(target, item);
        SaveAndRender();
    }
    /// <summary>
    /// Every edit that persists goes through here: it saves the whole list first, then rebuilds the
    /// view from it.
    /// </summary>
    private void SaveAndRender()
    {
        BottomNavigationSettings.Save(_sections);
        Render();
    }
}
