/*
 * Builds one flyout row in code: a two-column grid holding an image bound to FlyoutIcon and a
 * label bound to Title, both centred vertically and styled through FindStyle.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace SyvaRel;

public partial class AppShell
{
	private object BuildFlyoutItem()
	{
		var grid = new Grid
		{
			Style = FindStyle("FlyoutItemContainerStyle"),
			Padding = new Thickness(16, 10),
			Margin = new Thickness(4, 2),
			ColumnSpacing = 12,
			HeightRequest = 52
		};
		// The icon column sizes to the image, and the title takes all remaining width.
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

		var icon = new Image();
		Grid.SetColumn(icon, 0);
		// The path has no source, so the image shows nothing until the row gets or inherits a
		// BindingContext with FlyoutIcon.
		icon.SetBinding(Image.SourceProperty, "FlyoutIcon");
		// FindStyle returns null for a missing key, leaving the image without a style.
		icon.Style = FindStyle("FlyoutIconStyle");
		icon.VerticalOptions = LayoutOptions.Center;
		grid.Children.Add(icon);

		var title = new Label();
		Grid.SetColumn(title, 1);
		title.SetBinding(Label.TextProperty, "Title");
		title.Style = FindStyle("FlyoutItemLabelStyle");
		title.VerticalOptions = LayoutOptions.Center;
		grid.Children.Add(title);

		return grid;
	}

}
