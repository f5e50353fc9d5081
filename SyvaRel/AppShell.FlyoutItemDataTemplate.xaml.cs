/*
 * Makes the flyout item template; its factory runs once per inflated item and builds a new row: an
 * image bound to Icon and a label bound to Title in a two-column grid. The row is wrapped in a
 * plain Grid inside a ContentView.
 */
using SyvaRel.Views;

namespace SyvaRel;

public partial class AppShell : Shell
{

    // Flyout entry: icon in an auto-sized column, caption filling the rest.
    private DataTemplate CreateFlyoutItemTemplate() => new DataTemplate(() =>
    {
        // Styles are looked up each time the factory runs, so every item gets whatever style the
        // resources hold at that moment.
        var row = new Grid
        {
            Style = FindStyle("FlyoutItemContainerStyle"),
            Padding = new Thickness(16, 10),
            Margin = new Thickness(4, 2),
            ColumnSpacing = 12,
            HeightRequest = 52,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
            },
        };

        var icon = new Image
        {
            Style = FindStyle("FlyoutIconStyle"),
            VerticalOptions = LayoutOptions.Center,
        };
        // The binding has no source and resolves against the BindingContext the template host
        // gives each item.
        icon.SetBinding(Image.SourceProperty, new Binding("Icon"));
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        var caption = new Label
        {
            Style = FindStyle("FlyoutItemLabelStyle"),
            VerticalOptions = LayoutOptions.Center,
        };
        caption.SetBinding(Label.TextProperty, new Binding("Title"));
        Grid.SetColumn(caption, 1);
        row.Children.Add(caption);

        var container = new Grid();
        container.Children.Add(row);

        // Every call returns new views, so no two items share a visual tree.
        return new ContentView { Content = container };
    });

}
