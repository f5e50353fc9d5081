/*
 * Builds the shell's header in code as a three-row grid: a top row with a logo and a version
 * label, then a title, then an organisation caption. The version label's text is bound to
 * VersionProgram on whatever binding context it inherits. Styles and theme colours are looked up
 * by key through FindStaticResource, which checks the shell's own resources first, then the
 * application's, and yields null when neither has the key. The header gets its own name scope so
 * the version label can be found by name.
 */
using SyvaRel.Views;
using Microsoft.Maui.Controls.Internals;

namespace SyvaRel;

public partial class AppShell : Shell
{

    private View BuildHeader()
    {
        // If the key is missing or holds something other than a Style, the cast gives null and the
        // label keeps its default look.
        var versionLabel = new Label
        {
            StyleId = "VersionModuleLabel",
            Style = FindStaticResource("VersionLabelStyle") as Style
        };
        Grid.SetColumn(versionLabel, 1);
        // The binding names no source, so it resolves against the binding context the label
        // inherits once it is placed in the shell.
        versionLabel.SetBinding(Label.TextProperty, new Binding("VersionProgram"));
        SemanticProperties.SetDescription(versionLabel, "Версия подключенного модуля");

        var logo = new Image
        {
            Source = ImageSource.FromFile("tordanex.png"),
            WidthRequest = 200d,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(40d, 0d, 0d, 8d)
        };
        Grid.SetColumn(logo, 0);

        // Column 0 is star-sized and takes the width left over, while the Auto column 1 is only as
        // wide as the version text.
        var topRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        Grid.SetRow(topRow, 0);
        topRow.Children.Add(logo);
        topRow.Children.Add(versionLabel);

        var titleLabel = new Label
        {
            Text = "Конфигуратор модуля",
            TextColor = Colors.Black,
            FontSize = 19d,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            FontFamily = "OpenSansSemibold",
            LineHeight = 1.3
        };
        Grid.SetRow(titleLabel, 1);

        var companyLabel = new Label
        {
            Text = "ООО Пример-Прибор",
            TextColor = Colors.Black,
            FontSize = 13d,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0d, 4d, 0d, 0d),
            Opacity = 0.92
        };
        Grid.SetRow(companyLabel, 2);

        var header = new Grid
        {
            Padding = new Thickness(20d, 10d, 5d, 20d),
            HeightRequest = DeviceInfo.Idiom == DeviceIdiom.Phone ? 130d
                : DeviceInfo.Idiom == DeviceIdiom.Tablet ? 150d
                : DeviceInfo.Idiom == DeviceIdiom.Desktop ? 120d
                : -1d,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };

        // A code-built view has no XAML name scope, so registering the label here lets a name
        // lookup on the header find "VersionModuleLabel".
        var nameScope = new NameScope();
        NameScope.SetNameScope(header, nameScope);
        ((INameScope)nameScope).RegisterName("VersionModuleLabel", versionLabel);

        header.SetAppThemeColor(
            VisualElement.BackgroundColorProperty,
            FindStaticResource("PrimaryLight") as Color,
            FindStaticResource("PrimaryDark") as Color);

        header.Children.Add(topRow);
        header.Children.Add(titleLabel);
        header.Children.Add(companyLabel);

        return header;
    }

    private object FindStaticResource(string key)
    {
        // A key defined on the shell shadows the same key in application resources.
        if (Resources.TryGetValue(key, out var value))
            return value;

        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;

        return null;
    }
}
