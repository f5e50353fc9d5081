using SyvaRel.ViewModels;
using System.Collections.ObjectModel;

namespace SyvaRel.Views;

public partial class TekyshiePage : ContentPage
{
	public List<PokazaniyaListViewModel> TekyshieData { get; set; } = new List<PokazaniyaListViewModel>();
	public ObservableCollection<PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>> TekyshieGroups { get; set; }

	/// <summary>
	/// Binding context, toolbar and picker handlers are all declared in TekyshiePage.xaml.
	/// </summary>
	public TekyshiePage()
	{
		// Must run first; it builds the XAML view model and the named controls.
		InitializeComponent();
		AppShell.tekyshiePage = this;
		ShowPodSystemsInPicker();
	}

	/// <summary>
	/// Shows the values already loaded and asks the device for fresh ones (command 30).
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		ShowTekyshieData();
		AppShell.dataManager.UpdateTekyshiePokazaniya();
	}

	/// <summary>
	/// Fills the picker with the subsystems of the configuration string; selecting the first one
	/// shows its values.
	/// </summary>
	public void ShowPodSystemsInPicker()
	{
		AppShell.pokazaniyaFunctions.PriparePokazViewFromConfigurationString(PodSystemPicker);
	}

	/// <summary>
	/// Called by DataManager from the transport thread once AppShell.TekyshieTable holds new values.
	/// </summary>
	public void GetedNewTekyshieData()
	{
		MainThread.BeginInvokeOnMainThread(ShowTekyshieData);
	}

	/// <summary>
	/// Shows the current values of the picked subsystem, grouped; "Нештатные ситуации" comes last.
	/// </summary>
	void ShowTekyshieData()
	{
		PokazaniyaFunctions f = AppShell.pokazaniyaFunctions;
		f.ShowPokazaniyaTable(TekyshieData, PodSystemPicker.SelectedIndex, AppShell.TekyshieTable, f.RazdelitelForShowPokaz,
			f.TekyshieTemperatura, f.TekyshieDavlenie, f.TekyshieObemnui_rasxod, f.TekyshieMassovui_rasxod, f.TekyshieEnergi,
			f.TekyshieObemnui_rasxod_ed, f.TekyshieMassovui_rasxod_ed, f.TekyshieEnergi_ed);
		var groups = from p in TekyshieData
					 group p by p.GroupName into g
					 select new PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>(g.Key, g);
		TekyshieGroups = new ObservableCollection<PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>>(groups);
		TekyshieListView.ItemsSource = TekyshieGroups;
	}

	private void UpdateToolbar_Clicked(object sender, EventArgs e)
	{
		AppShell.dataManager.UpdateTekyshiePokazaniya();
	}

	private void PodSystemPicker_SelectedIndexChanged(object sender, EventArgs e)
	{
		ShowTekyshieData();
	}
}
