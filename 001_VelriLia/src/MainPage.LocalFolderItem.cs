/*
 * Builds, in code, one list row for a local folder: a tappable three-column grid (icon, name,
 * count) above a one-unit divider, with its background and text bound to whatever item is its
 * binding context. Colors come from theme resources, looked up on the page first and then on the
 * application.
 */
#nullable disable
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage : ContentPage
{
	private object CreateLocalFolderItem()
	{
		// Page resources win over application ones. A missing key returns null, and the `as Color`
		// casts below pass that on as a null color.
		object FindResource(string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out var pageValue))
				return pageValue;
			if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
				return appValue;
			return null;
		}

		var layout = new VerticalStackLayout { Spacing = 0 };

		// The columns are a fixed 32 units for the icon, the remaining width for the name, and
		// just enough width for the count at the right.
		var row = new Grid
		{
			Padding = new Thickness(18, 14),
			ColumnDefinitions = new ColumnDefinitionCollection
			{
				new ColumnDefinition(new GridLength(32, GridUnitType.Absolute)),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			}
		};
		row.SetBinding(VisualElement.BackgroundColorProperty, new Binding("RowBackground"));

		var tap = new TapGestureRecognizer();
		// Binding to "." makes the tap's parameter the row's whole data item, which the handler
		// receives through the tap event arguments.
		tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
		tap.Tapped += OnLocalFolderSelected;
		row.GestureRecognizers.Add(tap);

		var icon = new ThinIconView
		{
			WidthRequest = 20,
			HeightRequest = 20,
			VerticalOptions = LayoutOptions.Center
		};
		icon.SetValue(ThinIconView.IconProperty, ThinIcon.RuleFolder);
		icon.SetAppThemeColor(ThinIconView.IconColorProperty, FindResource("TextPrimary") as Color, Colors.White);
		row.Children.Add(icon);

		var nameLabel = new Label
		{
			FontAttributes = FontAttributes.Bold,
			FontSize = 15,
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(nameLabel, 1);
		nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
		row.Children.Add(nameLabel);

		var countLabel = new Label
		{
			FontAttributes = FontAttributes.Bold,
			FontSize = 13,
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(countLabel, 2);
		countLabel.SetBinding(Label.TextProperty, new Binding("CountText"));
		countLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
		row.Children.Add(countLabel);

		layout.Children.Add(row);

		var divider = new BoxView { HeightRequest = 1 };
		divider.SetAppThemeColor(BoxView.ColorProperty, FindResource("Divider") as Color, FindResource("DividerDark") as Color);
		layout.Children.Add(divider);

		return layout;
	}
}
