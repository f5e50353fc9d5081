/*
 * Displays archived readings for one subsystem in an hourly, daily or monthly slice, and lets the
 * user move through them with date and time pickers and step buttons. Choosing a slice sets the
 * picker bounds from the start and end records in AppShell.StatusTable. Each change that should
 * fetch data ends in ReadArxivPokazaniyaData, which hands the slice index and a byte-sized date to
 * AppShell.dataManager. The public ShowArxivPokazaniyaData then formats the slice's members into
 * ArxivPokazaniyaData, rebuilds the grouped list on the UI thread and re-enables the step buttons.
 * A SetArxivDateTime in year 2100 is a marker that makes the picker handlers skip their read while
 * code moves the pickers itself.
 */
using SyvaRel.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using static SyvaRel.ViewModels.PokazaniyaListViewModel;

namespace SyvaRel.Views;

public partial class ArxivPageShow : ContentPage
{
    /// <summary>
    /// The first PodSystemPicker selection change is swallowed. Every later change redraws from the
    /// data already held, without calling ReadArxivPokazaniyaData.
    /// </summary>
    bool IsFirstLoadArxiv = true;
    
    private bool IsTimePickerInAction = false;
    private bool IsDatePickerInAction = false;
    /// <summary>
    /// Holds the time the picker showed at its previous focus, and starts at zero.
    /// OnTimePicker_Focused reads again only when the current time differs from it.
    /// </summary>
    private TimeSpan TimePicker_StartValue;
    private DateTime DatePicker_StartValue;

    /// <summary>
    /// Holds the time of the archive record being requested, in whole hours only, and carries the
    /// slice's granularity: midnight for daily, the 1st of the month for monthly. A year of 2100 is
    /// the marker the picker handlers check before reading.
    /// </summary>
    DateTime SetArxivDateTime;
    /// <summary>
    /// These are the bounds of the archive for the selected slice. They come from the status table
    /// or, if building them throws, are both set to the current hour, day or month. The step
    /// buttons never move SetArxivDateTime outside them.
    /// </summary>
    DateTime MinimumArxivDateTime;
    DateTime MaximumArxivDateTime;
    /// <summary>
    /// Holds the flat list of readings handed to ShowPokazaniyaTable and then grouped by GroupName
    /// for display.
    /// </summary>
    public List<PokazaniyaListViewModel>? ArxivPokazaniyaData { get; set; }
    /// <summary>
    /// Rebuilt as a new collection on every display and assigned to ArxivListView.ItemsSource,
    /// rather than updated in place.
    /// </summary>
    public ObservableCollection<Grouping<string, PokazaniyaListViewModel>> ArxivPokazaniyaGroups { get; set; }

    public ArxivPageShow()
	{
		InitializeComponent();
        Title = "Архив";
        // Publishes this instance through a static field on AppShell, so code outside the page can
        // reach it.
        AppShell.arxivPageShow = this;

        ArxivListView.BindingContext = new PokazaniyaListViewModel();

        ArxivPokazaniyaData = new List<PokazaniyaListViewModel>();

        ShowPodSystemsInPicker();

        RazrezPicker.Items.Add("Часовые");
        RazrezPicker.Items.Add("Суточные");
        RazrezPicker.Items.Add("Месячные");
        // Selecting the first slice here is what RazrezPicker_SelectedIndexChanged reacts to,
        // setting up the bounds and the first read. The count check covers an empty item list.
        if (RazrezPicker.Items.Count > 0) { RazrezPicker.SelectedIndex = 0; }

    }

    public void ShowPodSystemsInPicker()
    {
        AppShell.pokazaniyaFunctions.PriparePokazViewFromConfigurationString(PodSystemPicker);
    }

    private void PodSystemPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (IsFirstLoadArxiv)
        {
            IsFirstLoadArxiv = false;
            return;
        }
        // Re-renders the current archive answer for the newly chosen subsystem.
        ShowArxivPokazaniyaData();
        
    }

    private void RazrezPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Bounds are widened to 1900–2100 before the new slice's bounds are set, so assigning the
        // new maximum and then the new minimum cannot clash with the previous slice's range.
        OnDatePicker.MaximumDate = new DateTime(2100, 12, 31);
        OnDatePicker.MinimumDate = new DateTime(1900, 1, 1);
        // Putting SetArxivDateTime on 31.12.2100 first engages the year-2100 marker, so
        // OnDatePicker_DateSelected and OnTimePicker_TimeSelected skip reading while the pickers
        // are repositioned.
        SetArxivDateTime = OnDatePicker.MaximumDate.Value;
        OnDatePicker.Date = OnDatePicker.MaximumDate;

        switch (RazrezPicker.SelectedIndex)
        {
            case 0: //Часовые

                DayPlusButton.IsVisible = true;
                HourPlusButton.IsVisible = true;
                DayMinusButton.IsVisible = true;
                HourMinusButton.IsVisible = true;
                OnTimePicker.IsVisible = true;
                ImageClock.IsVisible = true;

                try
                {
                    // The status table holds years as offsets from 2000. Year 24, month 3, day 5,
                    // hour 14 gives 05.03.2024 14:00, cut to the whole hour.
                    MaximumArxivDateTime = new DateTime(2000 + AppShell.StatusTable.EndChasovueMagazinZapDateTime.Year,
                                                AppShell.StatusTable.EndChasovueMagazinZapDateTime.Month,
                                                AppShell.StatusTable.EndChasovueMagazinZapDateTime.Day,
                                                AppShell.StatusTable.EndChasovueMagazinZapDateTime.Hour,
                                                0, 0);
                    OnDatePicker.MaximumDate = MaximumArxivDateTime;
                    MinimumArxivDateTime = new DateTime(2000 + AppShell.StatusTable.StartChasovueMagazinZapDateTime.Year,
                                                AppShell.StatusTable.StartChasovueMagazinZapDateTime.Month,
                                                AppShell.StatusTable.StartChasovueMagazinZapDateTime.Day,
                                                AppShell.StatusTable.StartChasovueMagazinZapDateTime.Hour,
                                                0, 0);
                    OnDatePicker.MinimumDate = MinimumArxivDateTime;
                }
                catch
                {
                    // An invalid stored date, for example month 0, makes the DateTime constructor
                    // throw. Both bounds then fall back to the same current hour, which the label
                    // below reports as no records.
                    MaximumArxivDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
                    OnDatePicker.MaximumDate = MaximumArxivDateTime;
                    MinimumArxivDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
                    OnDatePicker.MinimumDate = MinimumArxivDateTime;
                };

                // The time picker is moved while SetArxivDateTime still holds the 2100 marker, so
                // its TimeSelected handler does not read here.
                OnTimePicker.Time = new TimeSpan(MaximumArxivDateTime.Hour, 0, 0);
                SetArxivDateTime = MaximumArxivDateTime;
                OnDatePicker.Date = SetArxivDateTime;
                break;
            case 1: //Суточные
                DayPlusButton.IsVisible = true;
                HourPlusButton.IsVisible = false;
                DayMinusButton.IsVisible = true;
                HourMinusButton.IsVisible = false;
                OnTimePicker.IsVisible = false;
                ImageClock.IsVisible = false;

                try
                {
                    // Daily bounds drop the hour, so every daily request carries hour 0.
                    MaximumArxivDateTime = new DateTime(2000 + AppShell.StatusTable.EndSytochnueMagazinZapDateTime.Year,
                                                AppShell.StatusTable.EndSytochnueMagazinZapDateTime.Month,
                                                AppShell.StatusTable.EndSytochnueMagazinZapDateTime.Day,
                                                0, 0, 0);
                    OnDatePicker.MaximumDate = MaximumArxivDateTime;
                    MinimumArxivDateTime = new DateTime(2000 + AppShell.StatusTable.StartSytochnueMagazinZapDateTime.Year,
                                                AppShell.StatusTable.StartSytochnueMagazinZapDateTime.Month,
                                                AppShell.StatusTable.StartSytochnueMagazinZapDateTime.Day,
                                                0, 0, 0);
                    OnDatePicker.MinimumDate = MinimumArxivDateTime;
                }
                catch
                {
                    MaximumArxivDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                    OnDatePicker.MaximumDate = MaximumArxivDateTime;
                    MinimumArxivDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 0, 0, 0);
                    OnDatePicker.MinimumDate = MinimumArxivDateTime;
                };

                // Hour 0 matches the midnight-based daily bounds; the time picker is hidden for
                // this slice.
                OnTimePicker.Time = new TimeSpan(0, 0, 0);
                SetArxivDateTime = MaximumArxivDateTime;
                OnDatePicker.Date = SetArxivDateTime;
                break;
            case 2: // Месячные
                DayPlusButton.IsVisible = false;
                HourPlusButton.IsVisible = false;
                DayMinusButton.IsVisible = false;
                HourMinusButton.IsVisible = false;
                OnTimePicker.IsVisible = false;
                ImageClock.IsVisible = false;

                try
                {
                    // Monthly bounds are pinned to the 1st: year 24, month 3 gives 01.03.2024
                    // 00:00.
                    MaximumArxivDateTime = new DateTime(2000 + AppShell.StatusTable.EndMesyachnueMagazinZapDateTime.Year,
                                                AppShell.StatusTable.EndMesyachnueMagazinZapDateTime.Month,
                                                1, 0, 0, 0);
                    OnDatePicker.MaximumDate = MaximumArxivDateTime;
                    MinimumArxivDateTime = new DateTime(2000 + AppShell.StatusTable.StartMesyachnueMagazinZapDateTime.Year,
                                                AppShell.StatusTable.StartMesyachnueMagazinZapDateTime.Month,
                                                1, 0, 0, 0);
                    OnDatePicker.MinimumDate = MinimumArxivDateTime;
                }
                catch
                {
                    MaximumArxivDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 0, 0, 0);
                    OnDatePicker.MaximumDate = MaximumArxivDateTime;
                    MinimumArxivDateTime = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 0, 0, 0);
                    OnDatePicker.MinimumDate = MinimumArxivDateTime;
                };

                OnTimePicker.Time = new TimeSpan(0, 0, 0);
                SetArxivDateTime = MaximumArxivDateTime;
                OnDatePicker.Date = SetArxivDateTime;
                break;

        }

        // Equal bounds, as produced by the fallback path, show the no-records text. Otherwise the
        // format "HHч dd.MM.yyyy" prints 05.03.2024 14:00 as "14ч 05.03.2024".
        if (MinimumArxivDateTime == MaximumArxivDateTime)
        {
            PeriodLabel.Text = "Нет архивных записей по выбранному разрезу";
        }
        else
        {
            PeriodLabel.Text = "Период с " + MinimumArxivDateTime.ToString("HHч dd.MM.yyyy") + " по " + MaximumArxivDateTime.ToString("HHч dd.MM.yyyy");
        }
        
        // Записываем VIEW-модель записей

        ReadArxivPokazaniyaData(); 
    }

    public void ReadArxivPokazaniyaData()
    {
        Structures.datetime ArxivDateTime = new Structures.datetime();
        // Each part is cast to a byte, with the year stored as an offset from 2000, so 05.03.2024
        // 14:00 becomes 24/3/5 14:00:00. Only years 2000–2255 fit the byte, and minutes and
        // seconds are always sent as zero.
        ArxivDateTime.Year = (byte)(SetArxivDateTime.Year - 2000);
        ArxivDateTime.Month = (byte)SetArxivDateTime.Month;
        ArxivDateTime.Day = (byte)SetArxivDateTime.Day;
        ArxivDateTime.Hour = (byte)SetArxivDateTime.Hour;
        ArxivDateTime.Minute = 0;
        ArxivDateTime.Second = 0;
        // RazrezPicker.SelectedIndex is passed as the archive type: 0 hourly, 1 daily, 2 monthly,
        // in the order the items were added in the constructor.
        AppShell.dataManager.ReadArxivData(RazrezPicker.SelectedIndex, ArxivDateTime); // Запрашиваем все архивные записи на указанную глубину с интрвалом в зависимости от типа архива
    }

    private void MounthPlusButton_Clicked(object sender, EventArgs e)
    {
        // Steps only when the target stays within MaximumArxivDateTime. AddMonths clamps the day,
        // so 31.01.2024 steps to 29.02.2024. The button stays disabled until
        // ShowArxivPokazaniyaData re-enables all step buttons, so a second click cannot issue
        // another request before the answer is shown.
        if (MaximumArxivDateTime >= SetArxivDateTime.AddMonths(1)) { 
            MounthPlusButton.IsEnabled = false;
            SetArxivDateTime = SetArxivDateTime.AddMonths(1);
            IsDatePickerInAction = true;
            // Moving the date picker raises OnDatePicker_DateSelected, which performs the read and
            // keeps the hour from SetArxivDateTime.
            OnDatePicker.Date = SetArxivDateTime;
        }
    }

    private void MounthMinusButton_Clicked(object sender, EventArgs e)
    {
        // Mirrors the forward month step, checked against MinimumArxivDateTime instead.
        if (MinimumArxivDateTime <= SetArxivDateTime.AddMonths(-1))
        {
            MounthMinusButton.IsEnabled = false;
            SetArxivDateTime = SetArxivDateTime.AddMonths(-1);
            IsDatePickerInAction = true;
            OnDatePicker.Date = SetArxivDateTime;
        }
    }

    private void DayPlusButton_Clicked(object sender, EventArgs e)
    {
        // Here 05.03.2024 14:00 becomes 06.03.2024 14:00, and the read again goes through
        // OnDatePicker_DateSelected.
        if (MaximumArxivDateTime >= SetArxivDateTime.AddDays(1)) { 
            DayPlusButton.IsEnabled = false;
            SetArxivDateTime = SetArxivDateTime.AddDays(1);
            IsDatePickerInAction = true;
            OnDatePicker.Date = SetArxivDateTime;
        }
    }

    private void DayMinusButton_Clicked(object sender, EventArgs e)
    {
        // Mirrors the forward day step, checked against MinimumArxivDateTime.
        if (MinimumArxivDateTime <= SetArxivDateTime.AddDays(-1)) { 
            DayMinusButton.IsEnabled = false;
            SetArxivDateTime = SetArxivDateTime.AddDays(-1);
            IsDatePickerInAction = true;
            OnDatePicker.Date = SetArxivDateTime;
        }
    }

    private void HourPlusButton_Clicked(object sender, EventArgs e)
    {
        // An hour step cannot rely on the date picker, because DateSelected keeps the old hour;
        // ShowSteppedHour routes the read through the time picker instead.
        if (MaximumArxivDateTime >= SetArxivDateTime.AddHours(1))
        {
            HourPlusButton.IsEnabled = false;
            SetArxivDateTime = SetArxivDateTime.AddHours(1);
            IsDatePickerInAction = true;
            ShowSteppedHour();
        }
    }

    private void HourMinusButton_Clicked(object sender, EventArgs e)
    {
        // With MinimumArxivDateTime and the current value both at 05.03.2024 00:00, the step to
        // 04.03.2024 23:00 is refused.
        if (MinimumArxivDateTime <= SetArxivDateTime.AddHours(-1))
        {
            HourMinusButton.IsEnabled = false;
            SetArxivDateTime = SetArxivDateTime.AddHours(-1);
            IsDatePickerInAction = true;
            ShowSteppedHour();
        }
    }


    /// <summary>
    /// Shows the stepped hour: a step over midnight moves the date picker too (TimeSelected takes
    /// the day from it), its DateSelected skipped through the year-2100 marker, so the time change
    /// alone reads the record (one request, one answer).
    /// </summary>
    private void ShowSteppedHour()
    {
        DateTime next = SetArxivDateTime;
        // For example, 05.03.2024 23:00 plus one hour is 06.03.2024 00:00. The date picker moves
        // to 06.03 under the marker, then the time change from 23 to 0 triggers the single read.
        // When the day does not change, the date assignment changes nothing.
        SetArxivDateTime = new DateTime(2100, 1, 1);
        OnDatePicker.Date = next.Date;
        // The real value must be restored before the time is set, or TimeSelected would still see
        // year 2100 and skip the read.
        SetArxivDateTime = next;
        OnTimePicker.Time = new TimeSpan(next.Hour, 0, 0);
    }

    public void ShowArxivPokazaniyaData()
    {
        // Each slice passes its own Chasovue-, Sytochnue- or Mesyachnue-prefixed members to
        // ShowPokazaniyaTable. ArxivPokazaniyaData, the subsystem index and
        // AppShell.ReadArxivPokazaniyaTable go with them, and the grouping below reads
        // ArxivPokazaniyaData afterwards.
        switch (RazrezPicker.SelectedIndex)
        {
            case 0: //Часовые
                AppShell.pokazaniyaFunctions.ShowPokazaniyaTable(ArxivPokazaniyaData,
                                                                      PodSystemPicker.SelectedIndex,
                                                                      AppShell.ReadArxivPokazaniyaTable,
                                                                      AppShell.pokazaniyaFunctions.RazdelitelForShowPokaz,
                                                                      AppShell.pokazaniyaFunctions.ChasovueTemperatura,
                                                                      AppShell.pokazaniyaFunctions.ChasovueDavlenie,
                                                                      AppShell.pokazaniyaFunctions.ChasovueObemnui_rasxod,
                                                                      AppShell.pokazaniyaFunctions.ChasovueMassovui_rasxod,
                                                                      AppShell.pokazaniyaFunctions.ChasovueEnergi,
                                                                      AppShell.pokazaniyaFunctions.ChasovueObemnui_rasxod_ed,
                                                                      AppShell.pokazaniyaFunctions.ChasovueMassovui_rasxod_ed,
                                                                      AppShell.pokazaniyaFunctions.ChasovueEnergi_ed);
                break;
            case 1: //Суточные
                AppShell.pokazaniyaFunctions.ShowPokazaniyaTable(ArxivPokazaniyaData,
                                      PodSystemPicker.SelectedIndex,
                                      AppShell.ReadArxivPokazaniyaTable,
                                      AppShell.pokazaniyaFunctions.RazdelitelForShowPokaz,
                                      AppShell.pokazaniyaFunctions.SytochnueTemperatura,
                                      AppShell.pokazaniyaFunctions.SytochnueDavlenie,
                                      AppShell.pokazaniyaFunctions.SytochnueObemnui_rasxod,
                                      AppShell.pokazaniyaFunctions.SytochnueMassovui_rasxod,
                                      AppShell.pokazaniyaFunctions.SytochnueEnergi,
                                      AppShell.pokazaniyaFunctions.SytochnueObemnui_rasxod_ed,
                                      AppShell.pokazaniyaFunctions.SytochnueMassovui_rasxod_ed,
                                      AppShell.pokazaniyaFunctions.SytochnueEnergi_ed);
                break;
            case 2: // Месячные
                AppShell.pokazaniyaFunctions.ShowPokazaniyaTable(ArxivPokazaniyaData,
                                      PodSystemPicker.SelectedIndex,
                                      AppShell.ReadArxivPokazaniyaTable,
                                      AppShell.pokazaniyaFunctions.RazdelitelForShowPokaz,
                                      AppShell.pokazaniyaFunctions.MesyachnueTemperatura,
                                      AppShell.pokazaniyaFunctions.MesyachnueDavlenie,
                                      AppShell.pokazaniyaFunctions.MesyachnueObemnui_rasxod,
                                      AppShell.pokazaniyaFunctions.MesyachnueMassovui_rasxod,
                                      AppShell.pokazaniyaFunctions.MesyachnueEnergi,
                                      AppShell.pokazaniyaFunctions.MesyachnueObemnui_rasxod_ed,
                                      AppShell.pokazaniyaFunctions.MesyachnueMassovui_rasxod_ed,
                                      AppShell.pokazaniyaFunctions.MesyachnueEnergi_ed);
                break;

        }

        // Показываем данные

        MainThread.BeginInvokeOnMainThread(() =>
        {

            // The work is queued to the UI thread, so this method may be called from any thread.
            // Readings are grouped by GroupName, one group per distinct name, in the order each
            // name first appears.
            var groups = from p in ArxivPokazaniyaData
                         group p by p.GroupName into pokazaniyaGroup
                         select new PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>(pokazaniyaGroup.Key, pokazaniyaGroup);
            ArxivPokazaniyaGroups = new ObservableCollection<PokazaniyaListViewModel.Grouping<string, PokazaniyaListViewModel>>(groups);

            // Перемещаем "Нештатные ситуации" в хвост списка вспомогательной коллекции
            for (int i = 0; i < ArxivPokazaniyaGroups.Count; i++)
            {
                // Appending first leaves index i on the original, which RemoveAt then drops. For
                // example, [A, Н, B] becomes [A, B, Н]; when i reaches the last place, the group
                // is re-appended onto itself and stays last.
                if (ArxivPokazaniyaGroups[i].GroupName == "Нештатные ситуации")
                {
                    ArxivPokazaniyaGroups.Insert(ArxivPokazaniyaGroups.Count, ArxivPokazaniyaGroups[i]);
                    ArxivPokazaniyaGroups.RemoveAt(i);
                }
            }

            ArxivListView.ItemsSource = ArxivPokazaniyaGroups;
            
            // Re-enabling every step button here ends the one-request-at-a-time lock set by the
            // click handlers.
            MounthPlusButton.IsEnabled = true;
            MounthMinusButton.IsEnabled = true;
            DayPlusButton.IsEnabled = true;
            DayMinusButton.IsEnabled = true;
            HourPlusButton.IsEnabled = true;
            HourMinusButton.IsEnabled = true;

        });

    }
    
    private void OnDatePicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
       
    }

    private void OnDatePicker_DateSelected(object sender, DateChangedEventArgs e)
    {
        // Skipped under the 2100 marker. Otherwise the date comes from the picker and the hour
        // from SetArxivDateTime, so picking 07.03.2024 while at 05.03.2024 14:00 requests
        // 07.03.2024 14:00.
        if (SetArxivDateTime.Year != 2100)
        {
            SetArxivDateTime = new DateTime(OnDatePicker.Date.Value.Year, OnDatePicker.Date.Value.Month, OnDatePicker.Date.Value.Day, SetArxivDateTime.Hour, 0, 0);
            ReadArxivPokazaniyaData();
        }
    }

    private void OnDatePicker_Focused(object sender, FocusEventArgs e)
    {
        
    }

    private void OnDatePicker_Unfocused(object sender, FocusEventArgs e)
    {
        
    }

    private void OnTimePicker_Focused(object sender, FocusEventArgs e)
    {
        // Reads only when the time differs from the value recorded at the previous focus. The date
        // part here is kept from SetArxivDateTime rather than taken from the date picker.
        if (TimePicker_StartValue != OnTimePicker.Time)
        {
            IsTimePickerInAction = false;
            SetArxivDateTime = new DateTime(SetArxivDateTime.Year, SetArxivDateTime.Month, SetArxivDateTime.Day, OnTimePicker.Time.Value.Hours, 0, 0);
            ReadArxivPokazaniyaData();
        }
        TimePicker_StartValue = OnTimePicker.Time.Value;
    }

    private void OnTimePicker_Unfocused(object sender, FocusEventArgs e)
    {
        
        if (IsTimePickerInAction) {
            if (TimePicker_StartValue != OnTimePicker.Time)
            {
                IsTimePickerInAction = false;
                
                TimePicker_StartValue = OnTimePicker.Time.Value;
            }
        }
    }

    private void OnTimePicker_TimeSelected(object sender, TimeChangedEventArgs e)
    {
        // Skipped under the 2100 marker. Otherwise both pickers define the request and the minutes
        // are dropped, so 14:30 with 05.03.2024 requests 05.03.2024 14:00.
        if (SetArxivDateTime.Year != 2100)
        {
            SetArxivDateTime = new DateTime(OnDatePicker.Date.Value.Year, OnDatePicker.Date.Value.Month, OnDatePicker.Date.Value.Day, OnTimePicker.Time.Value.Hours, 0, 0);
            ReadArxivPokazaniyaData();
        }
        
    }
}
