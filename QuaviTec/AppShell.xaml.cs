/*
 * Code-behind for the app's Shell, which builds its XAML-defined layout when constructed.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace QuaviTec;

public partial class AppShell : Shell
{

    public AppShell()
	{
		// Builds the UI from the paired XAML markup.
		InitializeComponent();
    }
}
