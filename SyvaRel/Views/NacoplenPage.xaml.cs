using SyvaRel.ViewModels;
using System.Collections.ObjectModel;

namespace SyvaRel.Views;

public partial class NacoplenPage : ContentPage
{
	public List<PokazaniyaListViewModel> NacoplenData { get; set; } = new List<PokazaniyaListViewModel>();
	public ObservableCollection<PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>> NacoplenGroups { get; set; }

	public NacoplenPage()
	{
		InitializeComponent();
		AppShell.nacoplenPage = this;
		ShowPodSystemsInPicker();
	}

	/// <summary>
	/// Shows the values already loaded and asks the device for fresh ones (command 32).
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		ShowNacoplenData();
		AppShell.dataManager.UpdateNacoplenPokazaniya();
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
	/// Called by DataManager from the transport thread once AppShell.SummarnueTable holds new values.
	/// </summary>
	public void GetedNewNacoplenData()
	{
		MainThread.BeginInvokeOnMainThread(ShowNacoplenData);
	}

	/// <summary>
	/// Shows the accumulated values of the picked subsystem, grouped.
	/// </summary>
	void ShowNacoplenData()
	{
		AppShell.pokazaniyaFunctions.ShowSummarnueTable(NacoplenData, PodSystemPicker.SelectedIndex, AppShell.SummarnueTable, AppShell.pokazaniyaFunctions.RazdelitelForShowPokaz);
		var groups = from p in NacoplenData
					 group p by p.GroupName into g
					 select new PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>(g.Key, g);
		NacoplenGroups = new ObservableCollection<PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>>(groups);
		NacoplenListView.ItemsSource = NacoplenGroups;
	}

	private void UpdateToolbar_Clicked(object sender, EventArgs e)
	{
		AppShell.dataManager.UpdateNacoplenPokazaniya();
	}

	private void PodSystemPicker_SelectedIndexChanged(object sender, EventArgs e)
	{
		ShowNacoplenData();
	}
}
