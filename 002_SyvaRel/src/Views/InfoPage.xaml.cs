namespace SyvaRel.Views;

public partial class InfoPage : ContentPage
{
	/// <summary>
	/// Shows the module information page, registered as a Shell route in AppShell.
	/// </summary>
	public InfoPage()
	{
		// Builds the controls declared in the XAML.
		InitializeComponent();
	}
}
