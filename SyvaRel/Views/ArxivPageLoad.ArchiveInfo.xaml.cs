/*
 * Fills the archive info list and sets the period pickers from the device status in
 * `AppShell.StatusTable`, and enables the load button only for a valid period. `ShowInfoArxivData`
 * rebuilds `InfoData` on the main thread, clamps the four pickers to the archive's start and end,
 * then calls `ShowItemsOnInfoListFromInfoData`. That method groups `InfoData` by `GroupName` into
 * `InfoGroups` and binds the result to `InfoArxivListView`. `PeriodDate_PropertyChanged` checks
 * the checkboxes and the picked start and end times on each picker change and switches
 * `LoadArxivButton` on or off.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using SyvaRel.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;

namespace SyvaRel.Views;

public partial class ArxivPageLoad : ContentPage
{
    /// <summary>
    /// Posted to the main thread because it clears and refills `InfoData` and changes picker
    /// properties, which callers may trigger from a background thread.
    /// </summary>
    public void ShowInfoArxivData()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Structures.StatusTable stat = AppShell.StatusTable;
            // Clearing first means repeated calls replace the rows rather than append duplicates.
            InfoData.Clear();
            DateTime startDate;
            try
            {
                // The status table stores a two-digit year, so 2000 is added: a stored year 24
                // with month 3 and day 15 becomes 15.03.2024.
                startDate = new DateTime(2000 + stat.StartMagazinZapDateTime.Year, stat.StartMagazinZapDateTime.Month, stat.StartMagazinZapDateTime.Day,
                stat.StartMagazinZapDateTime.Hour, stat.StartMagazinZapDateTime.Minute, stat.StartMagazinZapDateTime.Second);
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала архива:", Value = startDate.ToString("dd.MM.yyyy HH:mm") });
            }
            catch
            {
                // A field the `DateTime` constructor rejects, such as month 0, lands here; the
                // current hour is used as the lower bound, so the pickers stay usable and the row
                // shows a placeholder.
                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала архива:", Value = "Не определено" });
            }
            // The start date is also each picker's minimum, so no period can begin before the
            // archive does.
            StartPeriodDate_Picker.Date = startDate;
            StartPeriodDate_Picker.MinimumDate = startDate;
            StartPeriodTime_Picker.Time = startDate.TimeOfDay;
            EndPeriodDate_Picker.MinimumDate = startDate;
            DateTime endDate;
            try
            {
                // Minutes and seconds are dropped here, so the upper bound is the start of the
                // last stored hour.
                endDate = new DateTime(2000 + AppShell.StatusTable.EndChasovueMagazinZapDateTime.Year, AppShell.StatusTable.EndChasovueMagazinZapDateTime.Month, AppShell.StatusTable.EndChasovueMagazinZapDateTime.Day,
                AppShell.StatusTable.EndChasovueMagazinZapDateTime.Hour, 0, 0);
            }
            catch
            {
                endDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
            }
            EndPeriodDate_Picker.Date = endDate;
            // Bounding the start picker's maximum as well keeps both ends of the period inside the
            // archive's range.
            EndPeriodDate_Picker.MaximumDate = endDate;
            EndPeriodTime_Picker.Time = endDate.TimeOfDay;
            StartPeriodDate_Picker.MaximumDate = endDate;
            InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Количество часовых записей:", Value = stat.CountChasovueArxivZap.ToString() ?? "" });
            InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Количество суточных записей:", Value = stat.CountSytochnueArxivZap.ToString() ?? "" });
            InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Количество месячных записей:", Value = stat.CountMesyachnueArxivZap.ToString() ?? "" });
            InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Количество суммарных записей:", Value = stat.CountSummarnueArxivZap.ToString() ?? "" });
            // Each archive start date has its own try block, so one invalid date shows only its
            // own placeholder and the rows after it are still added.
            try
            {
                DateTime s = new DateTime(2000 + stat.StartChasovueMagazinZapDateTime.Year, stat.StartChasovueMagazinZapDateTime.Month, stat.StartChasovueMagazinZapDateTime.Day,
                stat.StartChasovueMagazinZapDateTime.Hour, stat.StartChasovueMagazinZapDateTime.Minute, stat.StartChasovueMagazinZapDateTime.Second);
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала часового архива:", Value = s.ToString("dd.MM.yyyy HH:mm") });
            }
            catch
            {
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала часового архива:", Value = "Не определено" });
            }
            try
            {
                DateTime s = new DateTime(2000 + stat.StartSytochnueMagazinZapDateTime.Year, stat.StartSytochnueMagazinZapDateTime.Month, stat.StartSytochnueMagazinZapDateTime.Day,
                stat.StartSytochnueMagazinZapDateTime.Hour, stat.StartSytochnueMagazinZapDateTime.Minute, stat.StartSytochnueMagazinZapDateTime.Second);
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала суточного архива:", Value = s.ToString("dd.MM.yyyy HH:mm") });
            }
            catch
            {
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала суточного архива:", Value = "Не определено" });
            }
            try
            {
                DateTime s = new DateTime(2000 + stat.StartMesyachnueMagazinZapDateTime.Year, stat.StartMesyachnueMagazinZapDateTime.Month, stat.StartMesyachnueMagazinZapDateTime.Day,
                stat.StartMesyachnueMagazinZapDateTime.Hour, stat.StartMesyachnueMagazinZapDateTime.Minute, stat.StartMesyachnueMagazinZapDateTime.Second);
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала месячного архива:", Value = s.ToString("dd.MM.yyyy HH:mm") });
            }
            catch
            {
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала месячного архива:", Value = "Не определено" });
            }
            try
            {
                DateTime s = new DateTime(2000 + stat.StartSummarnueMagazinZapDateTime.Year, stat.StartSummarnueMagazinZapDateTime.Month, stat.StartSummarnueMagazinZapDateTime.Day,
                stat.StartSummarnueMagazinZapDateTime.Hour, stat.StartSummarnueMagazinZapDateTime.Minute, stat.StartSummarnueMagazinZapDateTime.Second);
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала суммарного архива:", Value = s.ToString("dd.MM.yyyy HH:mm") });
            }
            catch
            {
                InfoData.Add(new InfoListItemViewModel() { GroupName = "О архиве", Name = "Дата начала суммарного архива:", Value = "Не определено" });
            }
            // Runs as a separate main-thread post, after this callback has finished filling
            // `InfoData`.
            ShowItemsOnInfoListFromInfoData();
        });
    }
    public void ShowItemsOnInfoListFromInfoData()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // LINQ grouping keeps groups and items in the order they were first added. Every row
            // above uses one `GroupName`, so this yields a single group.
            var groups = from p in InfoData
                         group p by p.GroupName into g
                         select new InfoListItemViewModel.Grouping<string, InfoListItemViewModel>(g.Key, g);
            // A new collection is built and assigned to `ItemsSource` rather than updating the old
            // one. The list therefore redraws from the current `InfoData`.
            InfoGroups = new ObservableCollection<InfoListItemViewModel.Grouping<string, InfoListItemViewModel>>(groups);
            InfoArxivListView.ItemsSource = InfoGroups;
        });
    }
    /// <summary>
    /// Shared handler for the pickers and checkboxes: the button is enabled only when at least one
    /// archive type is checked and the period is non-empty.
    /// </summary>
    private void PeriodDate_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (!Chasovue_CheckBox.IsChecked && !Sytochnue_CheckBox.IsChecked && !Mesyachnue_CheckBox.IsChecked && !Summarnue_CheckBox.IsChecked)
        {
            LoadArxivButton.IsEnabled = false;
            return;
        }
        // Only the hour of each time picker is used, so minutes are ignored in the comparison.
        DateTime start = new DateTime(StartPeriodDate_Picker.Date.Value.Year, StartPeriodDate_Picker.Date.Value.Month, StartPeriodDate_Picker.Date.Value.Day, StartPeriodTime_Picker.Time.Value.Hours, 0, 0);
        DateTime end = new DateTime(EndPeriodDate_Picker.Date.Value.Year, EndPeriodDate_Picker.Date.Value.Month, EndPeriodDate_Picker.Date.Value.Day, EndPeriodTime_Picker.Time.Value.Hours, 0, 0);
        // The comparison is strict. On the same day, 10:45 to 10:05 gives 10:00 for both ends, so
        // `start` equals `end` and the button stays disabled.
        if (start >= end)
        {
            LoadArxivButton.IsEnabled = false;
            return;
        }
        LoadArxivButton.IsEnabled = true;
    }
}
