/*
 * Builds a DataTemplate whose Label shows the bound GroupName, takes GroupHeaderStyle from
 * resources, and is exposed to screen readers as a level-3 heading.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;


namespace SyvaRel.Views;

public partial class ArxivPageLoad : ContentPage
{
    private DataTemplate CreateGroupHeaderTemplate()
    {
        return new DataTemplate(() =>
        {
            var label = new Label();

            // Page resources win over application resources; if neither has the key, the label
            // keeps default styling.
            if (Resources.TryGetValue("GroupHeaderStyle", out var style)
                || (Application.Current != null && Application.Current.Resources.TryGetValue("GroupHeaderStyle", out style)))
            {
                label.Style = style as Style;
            }

            label.SetBinding(Label.TextProperty, "GroupName");
            SemanticProperties.SetHeadingLevel(label, SemanticHeadingLevel.Level3);
            return label;
        });
    }
}
