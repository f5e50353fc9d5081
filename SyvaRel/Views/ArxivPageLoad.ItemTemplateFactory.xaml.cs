/*
 * Builds one list item view in code: a styled card grid wrapping a two-column row, with a name
 * label bound to Name and a value label bound to Value. Each style is looked up by key through
 * FindResource, first in root's resources, then in the application's, so root should be set before
 * LoadDataTemplate for page-level styles to win.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using SyvaRel.Views;
using SyvaRel.ViewModels;
using SyvaRel.Models;
using Microsoft.Maui.Platform;
using CommunityToolkit.Maui.Views;

namespace SyvaRel.Views;

public partial class ArxivPageLoad : ContentPage
{
    private sealed partial class ItemTemplateFactory
    {
        /// <summary>The page whose resources FindResource looks in first.</summary>
        internal VisualElement root;

        internal object LoadDataTemplate()
        {
            Label nameLabel = new Label();
            Label valueLabel = new Label();
            Grid rowGrid = new Grid();
            Grid cardGrid = new Grid();

            cardGrid.Style = FindResource("CardViewStyle") as Style;

            // The star column takes the width left over, so long names shrink while the value
            // column keeps its measured width.
            rowGrid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto));
            rowGrid.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto));

            Grid.SetColumn(nameLabel, 0);
            nameLabel.Style = FindResource("NameLabelStyle") as Style;
            // No source is given, so the path resolves against the inherited item binding context.
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            rowGrid.Children.Add(nameLabel);

            Grid.SetColumn(valueLabel, 1);
            valueLabel.Style = FindResource("ValueLabelStyle") as Style;
            valueLabel.SetBinding(Label.TextProperty, new Binding("Value"));
            rowGrid.Children.Add(valueLabel);

            cardGrid.Children.Add(rowGrid);
            return cardGrid;
        }

        private object FindResource(string key)
        {
            // A null root fails the pattern and falls through to application resources.
            if (root is VisualElement element && element.Resources.TryGetValue(key, out object value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            // Callers cast with as, so a missing key leaves that control unstyled.
            return null;
        }
    }
}
