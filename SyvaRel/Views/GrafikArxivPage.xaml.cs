/*
 * Lets the user choose a period and one or more archive kinds (hourly, daily, monthly), reads the
 * matching rows from the device one at a time, and plots the parameters the user ticks on a chart.
 * LoadArxivButton_Clicked drives the load: for each ticked archive it calls AsyncReadArxiv, which
 * sends a request through dataManager and waits until LoadArxivData, called from outside with the
 * device's answer, completes a shared TaskCompletionSource. The rows gathered in ChasovueArxiv,
 * SytochnueArxiv and MesyachnueArxiv are turned by PripareDataOnPodSystem into DataListList, one
 * list of named values per row for the selected subsystem, and that method also builds one
 * checkbox per parameter in five group containers. ShowCharts then rebuilds every axis and series
 * from DataListList and the boxes that are ticked. A collapsible parameters panel is measured once
 * and then opened and closed by a height animation.
 */
using SyvaRel.ViewModels;
using static SyvaRel.AppShell;
using static SyvaRel.Structures;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Maui.ApplicationModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.ComponentModel;

namespace SyvaRel.Views;

public partial class GrafikArxivPage : ContentPage
{
    /// <summary>
    /// InitializeComponent must run first because the named controls used below are created there.
    /// Each CheckboxContainer gets ShowCharts as its handler, so ticking any parameter box redraws
    /// the chart.
    /// </summary>
    public GrafikArxivPage()
    {
        InitializeComponent();
        Title = "Графики";
        TemperatureCheckboxContainer = new CheckboxContainer(TemperatureStackLayout, Resources, ShowCharts);
        PressureCheckboxContainer = new CheckboxContainer(PressureStackLayout, Resources, ShowCharts);
        VolumeFlowCheckboxContainer = new CheckboxContainer(VolumeFlowStackLayout, Resources, ShowCharts);
        MassFlowCheckboxContainer = new CheckboxContainer(MassFlowStackLayout, Resources, ShowCharts);
        EnergyCheckboxContainer = new CheckboxContainer(EnergyStackLayout, Resources, ShowCharts);

        // подписываемся на изменение времени
        StartPeriodDate_Picker.PropertyChanged += PeriodDate_PropertyChanged;
        // All four pickers share one handler, and it runs on any property change, not only on Date
        // or Time, re-checking whether loading may start.
        StartPeriodTime_Picker.PropertyChanged += PeriodDate_PropertyChanged;
        EndPeriodDate_Picker.PropertyChanged += PeriodDate_PropertyChanged;
        EndPeriodTime_Picker.PropertyChanged += PeriodDate_PropertyChanged;

        grafikArxivPage = this;  // сохраняем указатель на страницу
        // ChartModel is set by its property initializer before the constructor body runs, so it is
        // not null here.
        MeasureChart.BindingContext = ChartModel;  // задаем привязку к графику

        // заполнить квадратики 
        pokazaniyaFunctions.PriparePokazViewFromConfigurationString(PodSystemPicker);

        // Called directly with nulls so that, if the panel already has a height at this point, it
        // is measured and hidden now; otherwise the first real SizeChanged event does it.
        ParametersPanel_SizeChanged(null, null);

        // ShowInfoArxivData only queues its work on the main thread, so the picker limits may be
        // set after this constructor returns; the picker subscriptions above then re-run the
        // button check.
        ShowInfoArxivData();  // заполнить данные архива загрузки данных с прибора        
        // Sets the initial enabled state of the load button from the current checkboxes and
        // pickers.
        PeriodDate_PropertyChanged(null, null);
    }

    /// <summary>
    /// Fills PodSystemPicker again with the same call the constructor uses.
    /// </summary>
    public void ShowPodSystemsInPicker()
    {
        // заполнить квадратики 
        pokazaniyaFunctions.PriparePokazViewFromConfigurationString(PodSystemPicker);
    }


    // Панель управления навигацией
    private bool _isPanelExpanded = false;
    /// <summary>
    /// Stays -1 until the panel has been measured; SetDataButton_Clicked waits for a positive value
    /// before animating.
    /// </summary>
    private double _panelExpandedHeight = -1;
    /// <summary>
    /// Set once, after which ParametersPanel_SizeChanged only updates the chart height.
    /// </summary>
    private bool _isInitialMeasureDone = false;
    /// <summary>
    /// While true, AnimateHeight returns at once without animating.
    /// </summary>
    private bool _isAnimating = false;

    // Группы чек-боксов для графиков
    private CheckboxContainer TemperatureCheckboxContainer;
    /// <summary>
    /// Each container owns one HorizontalStackLayout and the boxes for the parameters of one group.
    /// </summary>
    private CheckboxContainer PressureCheckboxContainer;
    private CheckboxContainer VolumeFlowCheckboxContainer;
    private CheckboxContainer MassFlowCheckboxContainer;
    private CheckboxContainer EnergyCheckboxContainer;


    // Информация по архивам 
    public void ShowInfoArxivData()
    {
        // The body is queued on the UI thread, so this method can be called from any thread, and
        // the controls change only after it returns.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Общие данные
            StatusTable statusTable = AppShell.StatusTable;
            // Device years are stored as an offset from 2000. If the device fields form no valid
            // date (for example month 0), the DateTime constructor throws and the current hour is
            // used instead.
            DateTime minDate;  // минимальная дата показывается в час
            try
            {
                // For example Year 24, Month 3, Day 5, Hour 14 becomes 2024-03-05 at 14 hours,
                // with the device's minutes and seconds kept.
                minDate = new DateTime(2000 + statusTable.StartMagazinZapDateTime.Year, statusTable.StartMagazinZapDateTime.Month, statusTable.StartMagazinZapDateTime.Day,
                                        statusTable.StartMagazinZapDateTime.Hour, statusTable.StartMagazinZapDateTime.Minute, statusTable.StartMagazinZapDateTime.Second);
            }
            catch
            {
                minDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
            }
            // The start pickers are set to the start of the record log and cannot go earlier.
            StartPeriodDate_Picker.Date = minDate;
            StartPeriodDate_Picker.MinimumDate = minDate;
            StartPeriodTime_Picker.Time = minDate.TimeOfDay;
            // The end picker has the same lower limit, so the end can never be set before the log
            // starts.
            EndPeriodDate_Picker.MinimumDate = minDate;

            // The upper limit comes from the last hourly record, with minutes and seconds set to
            // zero.
            DateTime maxDate;  // максимальная датд показывается в час
            try
            {
                maxDate = new DateTime(2000 + AppShell.StatusTable.EndChasovueMagazinZapDateTime.Year, AppShell.StatusTable.EndChasovueMagazinZapDateTime.Month, AppShell.StatusTable.EndChasovueMagazinZapDateTime.Day,
                                        AppShell.StatusTable.EndChasovueMagazinZapDateTime.Hour, 0, 0);
            }
            catch
            {
                maxDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);
            }
            EndPeriodDate_Picker.Date = maxDate;
            EndPeriodDate_Picker.MaximumDate = maxDate;
            EndPeriodTime_Picker.Time = maxDate.TimeOfDay;
            // The start picker cannot go past the last hourly record either.
            StartPeriodDate_Picker.MaximumDate = maxDate;

            // Данные по часовому архиву
            try
            {
                // Each archive has its own try block, so an invalid range in one archive changes
                // only that archive's label.
                DateTime ChasMinDateTime = new DateTime(2000 + statusTable.StartChasovueMagazinZapDateTime.Year, statusTable.StartChasovueMagazinZapDateTime.Month, statusTable.StartChasovueMagazinZapDateTime.Day,
                                                        statusTable.StartChasovueMagazinZapDateTime.Hour, statusTable.StartChasovueMagazinZapDateTime.Minute, statusTable.StartChasovueMagazinZapDateTime.Second);
                DateTime ChasMaxDateTime = new DateTime(2000 + AppShell.StatusTable.EndChasovueMagazinZapDateTime.Year, AppShell.StatusTable.EndChasovueMagazinZapDateTime.Month, AppShell.StatusTable.EndChasovueMagazinZapDateTime.Day,
                                                        AppShell.StatusTable.EndChasovueMagazinZapDateTime.Hour, 0, 0);
                // Both ends are shown in dd.MM.yyyy HH:mm format; the end always shows minutes as
                // 00 because they are zeroed above.
                Chasovue_CheckBox.Content = "Часовой (c " + ChasMinDateTime.ToString("dd.MM.yyyy HH:mm") + " по " + ChasMaxDateTime.ToString("dd.MM.yyyy HH:mm") + ")";
            }
            catch
            {
                Chasovue_CheckBox.Content = "Часовой (нет данных)";
            }


            // Данные по суточному архиву
            try
            {
                // Same conversion as the hourly archive, applied to the daily archive's start and
                // end records.
                DateTime SytMinDateTime = new DateTime(2000 + statusTable.StartSytochnueMagazinZapDateTime.Year, statusTable.StartSytochnueMagazinZapDateTime.Month, statusTable.StartSytochnueMagazinZapDateTime.Day,
                                                        statusTable.StartSytochnueMagazinZapDateTime.Hour, statusTable.StartSytochnueMagazinZapDateTime.Minute, statusTable.StartSytochnueMagazinZapDateTime.Second);

                DateTime SytMaxDateTime = new DateTime(2000 + AppShell.StatusTable.EndSytochnueMagazinZapDateTime.Year, AppShell.StatusTable.EndSytochnueMagazinZapDateTime.Month, AppShell.StatusTable.EndSytochnueMagazinZapDateTime.Day,
                                                         AppShell.StatusTable.EndSytochnueMagazinZapDateTime.Hour, 0, 0);
                Sytochnue_CheckBox.Content = "Суточный (c " + SytMinDateTime.ToString("dd.MM.yyyy HH:mm") + " по " + SytMaxDateTime.ToString("dd.MM.yyyy HH:mm") + ")";
            }
            catch
            {
                Sytochnue_CheckBox.Content = "Суточный (нет данных)";
            }

            // Данные по месячному архиву
            try
            {
                // Same conversion again, applied to the monthly archive's start and end records.
                DateTime MesMinDateTime = new DateTime(2000 + statusTable.StartMesyachnueMagazinZapDateTime.Year, statusTable.StartMesyachnueMagazinZapDateTime.Month, statusTable.StartMesyachnueMagazinZapDateTime.Day,
                                                         statusTable.StartMesyachnueMagazinZapDateTime.Hour, statusTable.StartMesyachnueMagazinZapDateTime.Minute, statusTable.StartMesyachnueMagazinZapDateTime.Second);
                DateTime MesMaxDateTime = new DateTime(2000 + AppShell.StatusTable.EndMesyachnueMagazinZapDateTime.Year, AppShell.StatusTable.EndMesyachnueMagazinZapDateTime.Month, AppShell.StatusTable.EndMesyachnueMagazinZapDateTime.Day,
                                                         AppShell.StatusTable.EndMesyachnueMagazinZapDateTime.Hour, 0, 0);
                Mesyachnue_CheckBox.Content = "Месячный (c " + MesMinDateTime.ToString("dd.MM.yyyy HH:mm") + " по " + MesMaxDateTime.ToString("dd.MM.yyyy HH:mm") + ")";
            }
            catch
            {
                Mesyachnue_CheckBox.Content = "Месячный (нет данных)";
            }
        });
    }

    // Панель управления навигацией
    private void ParametersPanel_SizeChanged(object sender, EventArgs e)
    {
        // The first positive height is taken as the expanded height, and the panel is then hidden.
        // Heights before measurement, and every later call, skip this block.
        if (!_isInitialMeasureDone && ParametersPanel.Height > 0)
        {
            // Сохраняем корректную высоту панели
            _panelExpandedHeight = ParametersPanel.Height;

            // Скрываем панель полностью
            ParametersPanel.IsVisible = false;
            // HeightRequest 0 makes the next expand animate up from zero.
            ParametersPanel.HeightRequest = 0;

            _isInitialMeasureDone = true;
        }

        // Every size change, including the direct call from the constructor, sets the chart height
        // to 500.
        ChartModel.UpdateChartHeight(500);
    }
    /// <summary>
    /// Wraps a MAUI Animation in a Task: the finished callback completes the TaskCompletionSource,
    /// so callers can await the end of the animation. The animation runs once, on a 16 ms frame
    /// rate, with CubicInOut easing.
    /// </summary>
    private async Task AnimateHeight(Border element, double startHeight, double endHeight, uint duration = 300)
    {
        // A call made while another animation is running returns at once and leaves the height
        // unchanged.
        if (_isAnimating) return;
        _isAnimating = true;

        try
        {
            // Completed only from the finished callback below.
            var tcs = new TaskCompletionSource<bool>();

            var animation = new Animation(
                v => element.HeightRequest = v,
                startHeight,
                endHeight);

            // Registered on the element under the name "HeightAnimation", with each frame writing
            // the new value to HeightRequest.
            animation.Commit(
                element,
                "HeightAnimation",
                length: duration,
                rate: 16,
                easing: Easing.CubicInOut,
                finished: (v, c) => tcs.SetResult(true),
                repeat: () => false);

            // Control comes back here only after the animation has finished.
            await tcs.Task;
        }
        finally
        {
            // Reset in finally, so the flag is cleared even if awaiting the animation throws.
            _isAnimating = false;
        }
    }
    /// <summary>
    /// Toggles the parameters panel. If the panel has not been measured yet, it waits up to 10 × 50
    /// ms = 500 ms for ParametersPanel_SizeChanged to record a height.
    /// </summary>
    private async void SetDataButton_Clicked(object sender, EventArgs e)
    {
        // Ждем пока измерится высота панели
        for (int attempts = 0; _panelExpandedHeight <= 0 && attempts < 10; attempts++)
        {
            await Task.Delay(50);
        }

        if (_panelExpandedHeight <= 0)
        {
            // Fallback height when no measurement arrived within the wait.
            _panelExpandedHeight = 530;
        }

        // When collapsing, the height is animated down before the panel is hidden, because hiding
        // it first would skip the visible animation.
        if (_isPanelExpanded)
        {
            await AnimateHeight(ParametersPanel, _panelExpandedHeight, 0, 300);
            ParametersPanel.IsVisible = false;
            _isPanelExpanded = false;
            SetDataButton.ImageSource = "down.png";
        }
        else
        {
            // When expanding, the panel is made visible at height 0 first, so it does not appear
            // at full height before the animation starts.
            ParametersPanel.IsVisible = true;
            ParametersPanel.HeightRequest = 0;
            await AnimateHeight(ParametersPanel, 0, _panelExpandedHeight, 300);
            _isPanelExpanded = true;
            SetDataButton.ImageSource = "up.png";
        }
    }

    // Выбор типа графика
    private void PripareDataOnPodSystem()
    {
        // очистка таблиц
        TemperatureStackLayout.Clear();
        // Together with the line above, this empties the five layouts that hold the parameter
        // boxes.
        PressureStackLayout.Clear();
        VolumeFlowStackLayout.Clear();
        MassFlowStackLayout.Clear();
        EnergyStackLayout.Clear();

        // Container Clear also detaches ShowCharts from the old boxes and empties each container's
        // list, so IsCheck finds nothing until new boxes are added.
        TemperatureCheckboxContainer.Clear();
        PressureCheckboxContainer.Clear();
        VolumeFlowCheckboxContainer.Clear();
        MassFlowCheckboxContainer.Clear();
        EnergyCheckboxContainer.Clear();

        // Rebuilt on every call. Each inner list holds the name, value and group entries of one
        // archive row for the selected subsystem, in the order the rows were read.
        DataListList = new List<List<PokazaniyaListViewModel>>();

        // выбор архива
        List<PokazaniyaTable> Arxiv = null;
        // Only one archive is charted: hourly if it is ticked and has rows, otherwise daily,
        // otherwise monthly. For example, with hourly and daily both ticked but no hourly rows
        // loaded, the daily rows are shown.
        if (Chasovue_CheckBox.IsChecked && ChasovueArxiv.Count > 0)  // часовые данные
        {
            Arxiv = ChasovueArxiv;
            for (int i = 0; i < ChasovueArxiv.Count; i++)
            {
                List<PokazaniyaListViewModel> DataList = new List<PokazaniyaListViewModel>();
                // ShowPokazaniyaTable fills DataList from one row, using the selected subsystem
                // index and the hourly archive's own group and unit settings.
                pokazaniyaFunctions.ShowPokazaniyaTable(DataList, PodSystemPicker.SelectedIndex, ChasovueArxiv[i], pokazaniyaFunctions.RazdelitelForShowPokaz,
                    pokazaniyaFunctions.ChasovueTemperatura, pokazaniyaFunctions.ChasovueDavlenie, pokazaniyaFunctions.ChasovueObemnui_rasxod, pokazaniyaFunctions.ChasovueMassovui_rasxod, pokazaniyaFunctions.ChasovueEnergi,
                    pokazaniyaFunctions.ChasovueObemnui_rasxod_ed, pokazaniyaFunctions.ChasovueMassovui_rasxod_ed, pokazaniyaFunctions.ChasovueEnergi_ed);
                DataListList.Add(DataList);
            }
        }
        else if (Sytochnue_CheckBox.IsChecked && SytochnueArxiv.Count > 0)  // суточные данные
        {
            Arxiv = SytochnueArxiv;
            for (int i = 0; i < SytochnueArxiv.Count; i++)
            {
                List<PokazaniyaListViewModel> DataList = new List<PokazaniyaListViewModel>();
                // Same conversion, using the daily archive's own settings.
                pokazaniyaFunctions.ShowPokazaniyaTable(DataList, PodSystemPicker.SelectedIndex, SytochnueArxiv[i], pokazaniyaFunctions.RazdelitelForShowPokaz,
                    pokazaniyaFunctions.SytochnueTemperatura, pokazaniyaFunctions.SytochnueDavlenie, pokazaniyaFunctions.SytochnueObemnui_rasxod, pokazaniyaFunctions.SytochnueMassovui_rasxod, pokazaniyaFunctions.SytochnueEnergi,
                    pokazaniyaFunctions.SytochnueObemnui_rasxod_ed, pokazaniyaFunctions.SytochnueMassovui_rasxod_ed, pokazaniyaFunctions.SytochnueEnergi_ed);
                DataListList.Add(DataList);
            }
        }
        else if (Mesyachnue_CheckBox.IsChecked && MesyachnueArxiv.Count > 0)  // месячные данные
        {
            Arxiv = MesyachnueArxiv;
            for (int i = 0; i < MesyachnueArxiv.Count; i++)
            {
                List<PokazaniyaListViewModel> DataList = new List<PokazaniyaListViewModel>();
                // Same conversion, using the monthly archive's own settings.
                pokazaniyaFunctions.ShowPokazaniyaTable(DataList, PodSystemPicker.SelectedIndex, MesyachnueArxiv[i], pokazaniyaFunctions.RazdelitelForShowPokaz,
                    pokazaniyaFunctions.MesyachnueTemperatura, pokazaniyaFunctions.MesyachnueDavlenie, pokazaniyaFunctions.MesyachnueObemnui_rasxod, pokazaniyaFunctions.MesyachnueMassovui_rasxod, pokazaniyaFunctions.MesyachnueEnergi,
                    pokazaniyaFunctions.MesyachnueObemnui_rasxod_ed, pokazaniyaFunctions.MesyachnueMassovui_rasxod_ed, pokazaniyaFunctions.MesyachnueEnergi_ed);
                DataListList.Add(DataList);
            }
        }

        // если нет данных, то показываем надпись об их отсутствии
        if (Arxiv == null || Arxiv.Count == 0)
        {
            // With nothing to show, the chart is hidden and the containers stay empty.
            // DataListList remains an empty list, so ShowCharts adds no series.
            NoDataLabel.IsVisible = true;
            MeasureChart.IsVisible = false;
            return;
        }
        NoDataLabel.IsVisible = false;
        MeasureChart.IsVisible = true;

        // установка чек-боксов
        List<PokazaniyaListViewModel> firstDataList = DataListList[0];
        // Boxes are created only from the first row, so a parameter name that is missing from the
        // first row never gets a box. Groups are matched by exact text, so entries from any other
        // group get no box.
        for (int t = 0; t < firstDataList.Count; t++)
        {
            if (firstDataList[t].GroupName == "Температура")
                TemperatureCheckboxContainer.AddItem(firstDataList[t].Name);
            if (firstDataList[t].GroupName == "Давление")
                PressureCheckboxContainer.AddItem(firstDataList[t].Name);
            if (firstDataList[t].GroupName == "Объемный расход")
                VolumeFlowCheckboxContainer.AddItem(firstDataList[t].Name);
            if (firstDataList[t].GroupName == "Массовый расход")
                MassFlowCheckboxContainer.AddItem(firstDataList[t].Name);
            if (firstDataList[t].GroupName == "Тепловая энергия")
                EnergyCheckboxContainer.AddItem(firstDataList[t].Name);
        }
    }
    /// <summary>
    /// Rebuilds the whole chart from DataListList each time it runs. It is attached as the
    /// CheckedChanged handler of every parameter box and is also called with nulls after a load,
    /// after a subsystem change and after a group box changes. Groups are added in a fixed order:
    /// temperature, pressure, volume flow, mass flow, energy.
    /// </summary>
    public void ShowCharts(object sender, CheckedChangedEventArgs e)
    {
        // устанавливаем графики
        ChartModel.ClearAllMeasureYAxes();
        ChartModel.MeasureSeries.Clear();
        GC.Collect();

        // DataListList is null until the first call to PripareDataOnPodSystem.
        if (DataListList != null)
        {
            AddScaleAndSeries(DataListList, TemperatureCheckboxContainer);
            AddScaleAndSeries(DataListList, PressureCheckboxContainer);
            AddScaleAndSeries(DataListList, VolumeFlowCheckboxContainer);
            AddScaleAndSeries(DataListList, MassFlowCheckboxContainer);
            AddScaleAndSeries(DataListList, EnergyCheckboxContainer);
        }

        OnPropertyChanged("MeasureSeries");   // обновление графика 
    }
    /// <summary>
    /// Collects, for every ticked parameter of one group, one point per row, with the row's time as
    /// X and the rounded value as Y. It then creates one Y axis and one series per parameter.
    /// </summary>
    private void AddScaleAndSeries(List<List<PokazaniyaListViewModel>> DataListList, CheckboxContainer checkboxContainer)
    {
        Dictionary<string, List<DateTimePoint>> chosenParam = new Dictionary<string, List<DateTimePoint>>();

        for (int i = 0; i < DataListList.Count; i++)
        {
            List<PokazaniyaListViewModel> DataList = DataListList[i];

            // Reset to the current time for each row, so entries that come before the "Показания
            // на" entry in a row, or all entries of a row that has no such entry, are plotted at
            // the current time. The "Показания на" value is parsed with the ru-RU culture, so the
            // day.month.year order does not depend on the phone's culture, and text that does not
            // parse throws.
            DateTime ReadPokazTime = DateTime.Now;  // время загрузки значения
            for (int j = 0; j < DataList.Count; j++)
            {
                // Создаем конвертер с фиксированной культурой
                if (DataList[j].Name == "Показания на")
                    ReadPokazTime = DateTime.Parse(DataList[j].Value, new System.Globalization.CultureInfo("ru-RU"));

                // Only names whose box in this group's container is ticked are plotted.
                if (checkboxContainer.IsCheck(DataList[j].Name))   // значения, которые надо отображает на графике
                {
                    string paramName = DataList[j].Name;
                    double value = (DataList[j].Value == "НС") ? 0 : Convert.ToDouble(DataList[j].Value);

                    // The first point for a name creates that name's list, so each parameter ends
                    // up with exactly one list.
                    if (!chosenParam.ContainsKey(paramName))
                        chosenParam[paramName] = new List<DateTimePoint>();

                    // Values are rounded to 3 decimals, for example 21.45678 becomes 21.457.
                    chosenParam[paramName].Add(new DateTimePoint
                    {
                        DateTime = ReadPokazTime,
                        Value = Math.Round(value, 3)
                    });
                }
            }
        }

        if (DataListList.Count > 0)
        {
            foreach (var param in chosenParam)
            {
                string name = param.Key;
                List<DateTimePoint> valueList = param.Value;

                // устанавливаем график
                int scaleIndex = ChartModel.AddYAxisOnMeasureChart(name, false, AxisPosition.Start, null);
                ChartModel.CreateMeasureSeriesWithValues(name, scaleIndex, valueList);
            }
        }
    }

    // Загрузка данных с прибора
    private byte ReceiveArxiv_Option1;
    private ushort ReceiveArxiv_Command;
    /// <summary>
    /// Written by LoadArxivData before it completes the pending wait, and read by AsyncReadArxiv
    /// right after that wait returns.
    /// </summary>
    private byte[] ReceiveArxiv_Data;
    /// <summary>
    /// Holds the wait for the current request. Only one wait can be pending: a later call replaces
    /// this field, and LoadArxivData completes only the newest one.
    /// </summary>
    private TaskCompletionSource<bool> _arxivAnswerTcs;
    /// <summary>
    /// Turns the raw answer bytes into a PokazaniyaTable.
    /// </summary>
    private Converts CONVERTS = new Converts();
    /// <summary>
    /// The three archive lists are emptied at the start of every load and filled row by row by
    /// AsyncReadArxiv.
    /// </summary>
    public List<PokazaniyaTable> ChasovueArxiv = new List<PokazaniyaTable>();
    public List<PokazaniyaTable> SytochnueArxiv = new List<PokazaniyaTable>();
    public List<PokazaniyaTable> MesyachnueArxiv = new List<PokazaniyaTable>();
    public ChartViewModel ChartModel { get; set; } = new ChartViewModel();

    /// <summary>
    /// Per-row value lists for the currently charted archive and subsystem; null until the first
    /// call to PripareDataOnPodSystem.
    /// </summary>
    private List<List<PokazaniyaListViewModel>> DataListList;

    /// <summary>
    /// Returns when LoadArxivData signals that an answer has arrived.
    /// </summary>
    public async Task WaitForArxivAnswerAsync()
    {
        // A new completion source is made for every request, and LoadArxivData completes it. If an
        // answer arrives before the first request, the null check drops it.
        _arxivAnswerTcs = new TaskCompletionSource<bool>();
        await _arxivAnswerTcs.Task;
    }
    /// <summary>
    /// Reads one archive row by row through recursion: every accepted row triggers a request for
    /// the next one, so the recursion goes one level deeper per row read. It returns false only
    /// when a row carries an invalid date. It returns true when an answer's Option1 is not 1 or
    /// when a row lies after the chosen end. For example, with an end of 12:00 and hourly rows at
    /// 10, 11, 12 and 13, the first three rows are added and the 13:00 row ends the read.
    /// </summary>
    private async Task<bool> AsyncReadArxiv(int ArxivNum, byte ParamReadArxiv, datetime ArxivDateTime, object ListArxiv)
    {
        // The wait is set up before the request, so a quick answer cannot come before it.
        Task answer = WaitForArxivAnswerAsync();
        // The first call, from LoadArxivButton_Clicked, passes MoreOrEqual and the start time.
        // Later calls pass MoreNotEqual and the time of the last row read.
        dataManager.ReadArxivData(ArxivNum, ParamReadArxiv, ArxivDateTime);    // Запрос на чтение строки в архиве
        await answer;
        // Only an answer with Option1 equal to 1 is treated as a row. Any other value ends this
        // archive's read without an error.
        if (ReceiveArxiv_Option1 == 1)
        {
            // Progress moves on by one step for each row received.
            AppShell.ProgressBarIncrement();

            // получение времени до которого считывать данные
            DateTime EndDateTime = new DateTime(EndPeriodDate_Picker.Date.Value.Year, EndPeriodDate_Picker.Date.Value.Month, EndPeriodDate_Picker.Date.Value.Day,
                                EndPeriodTime_Picker.Time.Value.Hours, 0, 0);

            // получение очередного значения
            AppShell.ReadArxivPokazaniyaTable = (PokazaniyaTable)CONVERTS.ByteToStructura(ReceiveArxiv_Data, AppShell.ReadArxivPokazaniyaTable);

            // Minutes are zeroed so the comparison with the end time, which is also whole hours,
            // is made at hour resolution.
            DateTime ReadDateTime;        // время, на которое получили данные
            PokazaniyaTable table = AppShell.ReadArxivPokazaniyaTable;
            try
            {
                // Fields that form no valid date make the DateTime constructor throw, and the
                // whole load is then stopped with an error.
                ReadDateTime = new DateTime(table.date_time.Year + 2000,            // год
                                            table.date_time.Month,                  // месяц
                                            table.date_time.Day,                    // день
                                            table.date_time.Hour, 0, 0);            // час
            }
            catch
            {
                return false;
            }

            // A row later than the end is not added, and reading stops there.
            if (ReadDateTime <= EndDateTime)
            {
                (ListArxiv as List<PokazaniyaTable>).Add(table);
                return await AsyncReadArxiv(ArxivNum, DataManager.MoreNotEqual, table.date_time, ListArxiv);  // Запрос на чтение следующих строк в архиве
            }
            else return true;
        }
        else return true;
    }

    /// <summary>
    /// Clears the archives, sizes the progress bar, reads each ticked archive in turn (hourly, then
    /// daily, then monthly), and then charts the result with only the temperature group ticked. Any
    /// failed archive stops the load and leaves the labels showing that nothing was loaded.
    /// </summary>
    private async void LoadArxivButton_Clicked(object sender, EventArgs e)
    {
        // очищаем архивы
        ChasovueArxiv.Clear();
        SytochnueArxiv.Clear();
        MesyachnueArxiv.Clear();

        // подсчет максимума
        int ReadMaxValue = 0;   // общее количество запросов
        // Start and end are taken with the hour only, matching the hour resolution used in
        // AsyncReadArxiv.
        DateTime StartDateTime = new DateTime(StartPeriodDate_Picker.Date.Value.Year, StartPeriodDate_Picker.Date.Value.Month, StartPeriodDate_Picker.Date.Value.Day,
                            StartPeriodTime_Picker.Time.Value.Hours, 0, 0);   // время с которого считывать данные

        DateTime EndDateTime = new DateTime(EndPeriodDate_Picker.Date.Value.Year, EndPeriodDate_Picker.Date.Value.Month, EndPeriodDate_Picker.Date.Value.Day,
                                EndPeriodTime_Picker.Time.Value.Hours, 0, 0);   // время до которого считывать данные
        if (Chasovue_CheckBox.IsChecked)
        {
            // The expected request count adds one step per hour, day or 30 days for each ticked
            // archive. For example, a 3-day span with hourly and daily ticked gives 72 + 3 = 75
            // steps of about 1.33% each.
            ReadMaxValue += (int)(EndDateTime - StartDateTime).TotalHours;
        }
        if (Sytochnue_CheckBox.IsChecked)
        {
            ReadMaxValue += (int)(EndDateTime - StartDateTime).TotalDays;
        }
        if (Mesyachnue_CheckBox.IsChecked)
        {
            ReadMaxValue += (int)((EndDateTime - StartDateTime).TotalDays / 30);
        }

        // Начинаем обмен с БЛОком
        AppShell.openConnectionContent.Invoke(this, "Загрузка графика ...");
        // Math.Max keeps the divisor at least 1. For example, only monthly ticked over 10 days
        // gives 0 steps, so the step size becomes 100%.
        AppShell.ProgressBarClearAndSetDivides(100.0 / Math.Max(ReadMaxValue, 1));   // обнуление шкалы загрузки

        // формируем время для запроса в БЛОК
        datetime ArxivDateTime = new datetime();  // переменная для получения архивных данных
        // The year is sent as an offset from 2000 in one byte, the reverse of the reading code.
        ArxivDateTime.Year = (byte)(StartPeriodDate_Picker.Date.Value.Year - 2000);                // год
        ArxivDateTime.Month = (byte)StartPeriodDate_Picker.Date.Value.Month;                         // месяц
        ArxivDateTime.Day = (byte)StartPeriodDate_Picker.Date.Value.Day;                           // день
        // Hour is set only in the hourly branch below. When hourly is ticked, the daily and
        // monthly requests reuse that same hour value.
        ArxivDateTime.Minute = 0; ArxivDateTime.Second = 0; // минут, секунд

        // только для часового архива - час начала записи
        if (Chasovue_CheckBox.IsChecked)
        {
            ArxivDateTime.Hour = (byte)StartPeriodTime_Picker.Time.Value.Hours;                         // час
            // The hourly archive is requested from the start hour chosen in the picker.
            if (!await AsyncReadArxiv(DataManager.ChasovueRow, DataManager.MoreOrEqual, ArxivDateTime, ChasovueArxiv))   // Запрос на чтение часового архива
            {
                // The load ends here, so its progress popup closes before the error is shown.
                AppShell.closeConnectionContent(0);
                // The labels are reset so they do not show the result of an earlier load.
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка в базе данных. Часовые данные не корректны", "OK");
                TypeLoadArxivLabel.Text = "Архив: не загружен";
                PeriodLoadArxivLabel.Text = "Загруженный период: нет данных";
                return;
            }
            // Each archive that loads successfully overwrites this label, so with hourly and
            // monthly both ticked it ends up showing the monthly archive.
            TypeLoadArxivLabel.Text = "Архив: часовой";
        }

        //  только для суточного архива, у него нет часов, минут и секунд
        if (Sytochnue_CheckBox.IsChecked)
        {
            // Same read for the daily archive, starting from the same date.
            if (!await AsyncReadArxiv(DataManager.SytochnueRow, DataManager.MoreOrEqual, ArxivDateTime, SytochnueArxiv))   // Запрос на чтение суточного архива
            {
                AppShell.closeConnectionContent(0);
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка в базе данных. Суточные данные не корректны", "OK");
                TypeLoadArxivLabel.Text = "Архив: не загружен";
                PeriodLoadArxivLabel.Text = "Загруженный период: нет данных";
                return;
            }
            TypeLoadArxivLabel.Text = "Архив: суточный";
        }

        //  только для месячного архива, у него нет дней, часов, минут и секунд
        if (Mesyachnue_CheckBox.IsChecked)
        {
            // Same read for the monthly archive, starting from the same date.
            if (!await AsyncReadArxiv(DataManager.MesyachnueRow, DataManager.MoreOrEqual, ArxivDateTime, MesyachnueArxiv))   // Запрос на чтение месячного архива
            {
                AppShell.closeConnectionContent(0);
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка в базе данных. Месячные данные не корректны", "OK");
                TypeLoadArxivLabel.Text = "Архив: не загружен";
                PeriodLoadArxivLabel.Text = "Загруженный период: нет данных";
                return;
            }
            TypeLoadArxivLabel.Text = "Архив: месячный";
        }

        // Shows the requested period, not the times of the rows actually received.
        PeriodLoadArxivLabel.Text = "Период: c " + StartDateTime.ToString("dd.MM.yyyy HH:mm") + " по " + EndDateTime.ToString("dd.MM.yyyy HH:mm");
        AppShell.setMessageInConnectionContent.Invoke("Загрузка графика 99%");

        // готовим графики для начальной системы
        PripareDataOnPodSystem();

        // делаем видимым графики для температуры
        TemperatureChartCheckBox.IsChecked = true;
        // After a load, every box in the temperature group is ticked and the other groups start
        // unticked.
        TemperatureCheckboxContainer.MakeCheckAllCheckBox(true);
        PressureChartCheckBox.IsChecked = false;
        VolumeFlowChartCheckBox.IsChecked = false;
        MassFlowChartCheckBox.IsChecked = false;
        EnergyChartCheckBox.IsChecked = false;

        // Called directly so the chart is drawn once, with all boxes already in their final state.
        ShowCharts(null, null);
        AppShell.ProgressBarShowPercent(100);
    }
    /// <summary>
    /// Entry point for a device answer. The fields are stored before the wait is completed, because
    /// completing it can run the waiting code right away on this thread. TrySetResult ignores a
    /// second answer for a wait that is already completed.
    /// </summary>
    public void LoadArxivData(UInt16 Command, byte[] DataReceive, byte Option1)
    {
        ReceiveArxiv_Command = Command;
        ReceiveArxiv_Data = DataReceive;
        ReceiveArxiv_Option1 = Option1;
        _arxivAnswerTcs?.TrySetResult(true);
    }
    /// <summary>
    /// Enables the load button only when at least one archive is ticked and the start is earlier
    /// than the end at hour resolution. For example, 10:30 and 10:59 on the same day both become
    /// 10:00, so the button is disabled.
    /// </summary>
    private void PeriodDate_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // если ничего не выбрано то отключаем кнопку "Загрузка графика"
        if (!Chasovue_CheckBox.IsChecked && !Sytochnue_CheckBox.IsChecked && !Mesyachnue_CheckBox.IsChecked)
        {
            LoadArxivButton.IsEnabled = false;
            return;
        }

        DateTime StartDateTime = new DateTime(StartPeriodDate_Picker.Date.Value.Year, StartPeriodDate_Picker.Date.Value.Month, StartPeriodDate_Picker.Date.Value.Day,
                            StartPeriodTime_Picker.Time.Value.Hours, 0, 0);   // время с которого считывать данные

        DateTime EndDateTime = new DateTime(EndPeriodDate_Picker.Date.Value.Year, EndPeriodDate_Picker.Date.Value.Month, EndPeriodDate_Picker.Date.Value.Day,
                                EndPeriodTime_Picker.Time.Value.Hours, 0, 0);   // время до которого считывать данные

        if (StartDateTime >= EndDateTime)   // если времена не корректны, то отключаем кнопку "Загрузка графика"
        {
            LoadArxivButton.IsEnabled = false;
            return;
        }
        // иначе включаем кнопку "Загрузка графика"
        LoadArxivButton.IsEnabled = true;
    }
    /// <summary>
    /// Rebuilds the per-row lists and boxes for the newly chosen subsystem and redraws the chart.
    /// </summary>
    private void PodSystemPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        PripareDataOnPodSystem();  // готовим графики для измерительной системы
        // The new subsystem's boxes follow the ticked groups, as after a load.
        TemperatureCheckboxContainer.MakeCheckAllCheckBox(TemperatureChartCheckBox.IsChecked);
        PressureCheckboxContainer.MakeCheckAllCheckBox(PressureChartCheckBox.IsChecked);
        VolumeFlowCheckboxContainer.MakeCheckAllCheckBox(VolumeFlowChartCheckBox.IsChecked);
        MassFlowCheckboxContainer.MakeCheckAllCheckBox(MassFlowChartCheckBox.IsChecked);
        EnergyCheckboxContainer.MakeCheckAllCheckBox(EnergyChartCheckBox.IsChecked);
        ShowCharts(null, null);
    }


    // выбор графиков для отображения
    private void TemperatureChartCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Ticks or unticks every box in the group, then redraws once. MakeCheckAllCheckBox
        // detaches ShowCharts while it changes the boxes, so the chart is not redrawn once per
        // box.
        TemperatureCheckboxContainer.MakeCheckAllCheckBox(TemperatureChartCheckBox.IsChecked);
        ShowCharts(null, null);
    }

    private void PressureChartCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Same pattern for the pressure group.
        PressureCheckboxContainer.MakeCheckAllCheckBox(PressureChartCheckBox.IsChecked);
        ShowCharts(null, null);
    }

    private void VolumeFlowChartCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Same pattern for the volume flow group.
        VolumeFlowCheckboxContainer.MakeCheckAllCheckBox(VolumeFlowChartCheckBox.IsChecked);
        ShowCharts(null, null);
    }

    private void MassFlowChartCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Same pattern for the mass flow group.
        MassFlowCheckboxContainer.MakeCheckAllCheckBox(MassFlowChartCheckBox.IsChecked);
        ShowCharts(null, null);
    }

    private void EnergyChartCheckBox_CheckedChanged(object sender, CheckedChangedEventArgs e)
    {
        // Same pattern for the energy group.
        EnergyCheckboxContainer.MakeCheckAllCheckBox(EnergyChartCheckBox.IsChecked);
        ShowCharts(null, null);
    }


    // Контейнер для получения фиксированной группы Чек-боксов
    public class CheckboxContainer
    {
        /// <summary>
        /// Keeps together a parameter's box and its label; IsCheck finds a parameter through the
        /// label text.
        /// </summary>
        public class CheckBoxEntry
        {
            public CheckBox checkBox;
            public Label label;
        }

        private HorizontalStackLayout layout;
        private ResourceDictionary resources;
        /// <summary>
        /// Attached to every box this container creates, and detached again in Clear.
        /// </summary>
        private EventHandler<CheckedChangedEventArgs> checkedChanged;
        private List<CheckBoxEntry> list = new List<CheckBoxEntry>();

        /// <summary>
        /// The layout receives the visual rows, the resources supply the border style, and the
        /// handler is attached to each new box.
        /// </summary>
        public CheckboxContainer(HorizontalStackLayout layout_in, ResourceDictionary resources_in, EventHandler<CheckedChangedEventArgs> checkedChanged_in)
        {
            layout = layout_in;
            resources = resources_in;
            checkedChanged = checkedChanged_in;
        }

        /// <summary>
        /// Adds one unchecked box with a label inside a bordered row. The border style is looked up
        /// by the key "StatusIndicatorStyle", so a missing key throws here.
        /// </summary>
        public void AddItem(string text)
        {
            HorizontalStackLayout CheckBoxItem = new HorizontalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
            CheckBox checkBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
            checkBox.CheckedChanged += checkedChanged;
            Label label = new Label { Text = text, VerticalOptions = LayoutOptions.Center, FontSize = 16 };
            CheckBoxItem.Children.Add(checkBox);
            CheckBoxItem.Children.Add(label);
            Border CheckBoxBorder = new Border { Style = (Style)resources["StatusIndicatorStyle"], Content = CheckBoxItem };

            layout.Add(CheckBoxBorder);

            CheckBoxEntry entry = new CheckBoxEntry();
            entry.label = label;
            entry.checkBox = checkBox;
            list.Add(entry);
        }
        /// <summary>
        /// Detaches the handler from every box before dropping the boxes, then empties both the
        /// list and the layout.
        /// </summary>
        public void Clear()
        {
            foreach (var item in list)
            {
                if (item?.checkBox != null)
                    item.checkBox.CheckedChanged -= checkedChanged;
            }

            list.Clear();
            layout?.Clear();
        }

        /// <summary>
        /// Detaches the handler around each change, so setting the boxes raises no ShowCharts
        /// calls; the caller redraws once afterwards.
        /// </summary>
        public void MakeCheckAllCheckBox(bool check)
        {
            for (int i = 0; i < list.Count; i++)
            {
                list[i].checkBox.CheckedChanged -= checkedChanged;
                list[i].checkBox.IsChecked = check;
                list[i].checkBox.CheckedChanged += checkedChanged;
            }
        }

        /// <summary>
        /// Linear search by label text. If two boxes share a name, the method returns true when
        /// either of them is ticked, and it returns false for a name that has no box.
        /// </summary>
        public bool IsCheck(string Name)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if ((list[i].label.Text == Name) && (list[i].checkBox.IsChecked))
                    return true;
            }
            return false;
        }
    }
}
