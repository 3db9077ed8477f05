/*
 * One day square of a month calendar view. Its date and day text are fixed at creation, while
 * selection and entry marker colours can change and raise PropertyChanged for bound views.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VelriLia.Models;

public sealed class CalendarDayCell : INotifyPropertyChanged
{
    private bool _isSelected;
    private bool _hasEntries;
    private IReadOnlyList<string> _markerColors = Array.Empty<string>();

    public required DateTime Date { get; init; }
    public required string DayText { get; init; }
    public bool IsCurrentMonth { get; init; }
    public bool IsToday { get; init; }

    public bool IsSelected
    {
        get => _isSelected;
        // An equal value returns early, so setting it again raises no event.
        set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); }
    }

    public bool HasEntries
    {
        get => _hasEntries;
        set { if (_hasEntries == value) return; _hasEntries = value; OnPropertyChanged(); }
    }

    public IReadOnlyList<string> MarkerColors
    {
        get => _markerColors;
        // Always raises, even for the same list, and derives HasEntries from the count; that
        // property raises its own event only when it flips. A null list would throw on Count.
        set { _markerColors = value; HasEntries = value.Count > 0; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
