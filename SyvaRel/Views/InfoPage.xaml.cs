/*
 * Shows the connected device's data as a grouped list. The constructor stores the page in the
 * static AppShell.infoPage. ShowInfoData rebuilds InfoData on the main thread from AppShell's
 * static identification, load, subsystem and status tables. It then groups the rows by GroupName
 * and replaces the list's ItemsSource. DateText turns the device's date fields into display text
 * and falls back to a placeholder when they form no valid date.
 */
using SyvaRel.ViewModels;
using System.Collections.ObjectModel;

namespace SyvaRel.Views;

public partial class InfoPage : ContentPage
{
	/// <summary>
	/// Reused across calls and cleared before each rebuild, so repeated calls do not pile up rows.
	/// </summary>
	public List<InfoListItemViewModel> InfoData { get; set; } = new List<InfoListItemViewModel>();
	public ObservableCollection<InfoListItemViewModel.Grouping<string, InfoListItemViewModel>> InfoGroups { get; set; }

	public InfoPage()
	{
		InitializeComponent();
		AppShell.infoPage = this;
	}

	/// <summary>
	/// Lists the device data from AppShell's tables: identification, subsystems and the archive's
	/// state. May be called from the transport thread, so the list is built on the main thread.
	/// </summary>
	public unsafe void ShowInfoData()
	{
		MainThread.BeginInvokeOnMainThread(() =>
		{
			Converts converts = new Converts();
			// The tables are read when the queued lambda runs, not when ShowInfoData is called.
			Structures.IdentificationTable id = AppShell.IdentificationTable;
			Structures.StatusTable stat = AppShell.StatusTable;
			InfoData.Clear();
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Идентификация", Name = "Версия прошивки:", Value = converts.GetStringFromFixedBytes(id.VersionESP32, 10) });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Идентификация", Name = "Версия модуля:", Value = AppShell.appShell.appShellViewModel.VersionProgram });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Идентификация", Name = "Серийный номер:", Value = AppShell.LoadTable.Serial_number.ToString() });
			// One row per subsystem; the bound comes from LoadTable, so PodSystemaYchetaTY must
			// hold at least that many entries.
			for (int i = 0; i < AppShell.LoadTable.CountPodSystemsYchetaTY; i++)
			{
				Structures.PodSystemaYchetaTY podSystem = AppShell.PodSystemaYchetaTY[i];
				// Channels are 0-based in the device and shown from 1.
				int first = podSystem.FirstUsedNumberChenal[0] + 1;
				// Example: first channel 4 and count 3 give first 5, last 7 and "Каналы: 5 - 7";
				// with count 1 both are 5 and only "5" is shown, as also happens when count is 0
				// and last falls below first.
				int last = podSystem.FirstUsedNumberChenal[0] + podSystem.CountChenals[0];
				InfoData.Add(new InfoListItemViewModel() { GroupName = "Подсистемы учета", Name = converts.GetUniStringFromFixedBytes(podSystem.Name, 18), Value = "Каналы: " + first + (last > first ? " - " + last : "") });
			}
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Часовой архив:", Value = DateText(stat.StartChasovueMagazinZapDateTime) + " - " + DateText(stat.EndChasovueMagazinZapDateTime) });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Количество часовых записей:", Value = stat.CountChasovueArxivZap.ToString() });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Суточный архив:", Value = DateText(stat.StartSytochnueMagazinZapDateTime) + " - " + DateText(stat.EndSytochnueMagazinZapDateTime) });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Количество суточных записей:", Value = stat.CountSytochnueArxivZap.ToString() });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Месячный архив:", Value = DateText(stat.StartMesyachnueMagazinZapDateTime) + " - " + DateText(stat.EndMesyachnueMagazinZapDateTime) });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Количество месячных записей:", Value = stat.CountMesyachnueArxivZap.ToString() });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Начало суммарного архива:", Value = DateText(stat.StartSummarnueMagazinZapDateTime) });
			InfoData.Add(new InfoListItemViewModel() { GroupName = "Архив", Name = "Количество суммарных записей:", Value = stat.CountSummarnueArxivZap.ToString() });
			// LINQ grouping keeps keys in order of first appearance, so groups appear as
			// identification, subsystems, archive; with no subsystems that group is absent.
			var groups = from p in InfoData
						 group p by p.GroupName into g
						 select new InfoListItemViewModel.Grouping<string, InfoListItemViewModel>(g.Key, g);
			// A new collection is built on every call rather than edited in place, and the list
			// gets it as a fresh ItemsSource.
			InfoGroups = new ObservableCollection<InfoListItemViewModel.Grouping<string, InfoListItemViewModel>>(groups);
			InfoListView.ItemsSource = InfoGroups;
		});
	}

	/// <summary>
	/// A device date as "dd.MM.yyyy HH:mm"; "Не определено" when its fields form no valid date.
	/// </summary>
	string DateText(Structures.datetime dt)
	{
		try
		{
			// The year is an offset from 2000 and seconds are dropped in the output: Year 24,
			// Month 3, Day 15, 10:05:30 gives "15.03.2024 10:05".
			return new DateTime(2000 + dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second).ToString("dd.MM.yyyy HH:mm");
		}
		catch
		{
			// Any out-of-range field, such as month 0 or day 31 in a 30-day month, makes the
			// constructor throw and lands here.
			return "Не определено";
		}
	}
}
