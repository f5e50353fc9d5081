using SyvaRel.ViewModels;

namespace SyvaRel.Views;

public partial class TekyshiePage : ContentPage
{
	/// <summary>
	/// Binding context, toolbar and picker handlers are all declared in TekyshiePage.xaml.
	/// </summary>
	public TekyshiePage()
	{
		// Must run first; it builds the XAML view model and the named controls.
		InitializeComponent();
	}
}
