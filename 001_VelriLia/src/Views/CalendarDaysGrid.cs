/*
 * Lays out day cells in seven equal columns, with one 50-high row for each week.
 */
using VelriLia.Models;

namespace VelriLia.Views;

public sealed class CalendarDaysGrid : Grid
{
    IReadOnlyList<CalendarDayCell> _items = Array.Empty<CalendarDayCell>();
    public DataTemplate? ItemTemplate { get; set; }
    public IReadOnlyList<CalendarDayCell> ItemsSource
    {
        get => _items;
        set
        {
            // Setting ItemsSource rebuilds every child. Cell i goes to column i%7 and row i/7, so
            // 10 cells give 2 rows. No cells are added when ItemTemplate is null.
            _items = value; Children.Clear(); RowDefinitions.Clear();
            for (int row = 0; row < (value.Count + 6) / 7; row++) RowDefinitions.Add(new(new GridLength(50)));
            for (int i = 0; i < value.Count; i++) if (ItemTemplate?.CreateContent() is View view) { view.BindingContext = value[i]; this.Add(view, i % 7, i / 7); }
        }
    }
    public CalendarDaysGrid() { RowSpacing = 4; ColumnSpacing = 2; Padding = new(0, 3); for (int i = 0; i < 7; i++) ColumnDefinitions.Add(new(GridLength.Star)); }
}
