using SyvaRel.Views;

namespace SyvaRel;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        ItemTemplate = CreateFlyoutItemTemplate();

        // Runs after InitializeComponent so any items declared in XAML are dropped and the flyout
        // holds only the water-quality entry built here.
        Items.Clear();
        Items.Add(new FlyoutItem
        {
            Title = "Якість води",
            Route = "firstpage",
            Items =
            {
                new ShellContent
                {
                    Title = "Якість води",
                    Route = "firstpage",
                    ContentTemplate = new DataTemplate(typeof(FirstPage)),
                },
            },
        });

        // Registered as a route rather than a flyout item, so the info page is reached by
        // navigation and never listed in the menu.
        Routing.RegisterRoute("infopage", typeof(InfoPage));
    }

    // Flyout entry: icon in an auto-sized column, caption filling the rest.
    private DataTemplate CreateFlyoutItemTemplate() => new DataTemplate(() =>
    {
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
        icon.SetBinding(Image.SourceProperty, new Binding("Icon"));
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        var caption = new Label
        {
            Style = FindStyle("FlyoutItemLabelStyle"),
            VerticalOptions = LayoutOptions.Center,
        };
        caption.SetBinding(Label.TextProperty, new Binding("Text"));
        Grid.SetColumn(caption, 1);
        row.Children.Add(caption);

        var container = new Grid();
        container.Children.Add(row);

        return new ContentView { Content = container };
    });

    /// <summary>
    /// Shell resources take precedence over application resources. Returns null when the key is
    /// absent or holds no Style, leaving the element's default look.
    /// </summary>
    private Style? FindStyle(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value as Style;

        if (Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value as Style;

        return null;
    }
}
