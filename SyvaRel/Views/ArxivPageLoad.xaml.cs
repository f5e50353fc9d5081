/*
 * Downloads the archives ticked on the page (hourly, daily, monthly and summary) from the device
 * for a chosen date and hour range, writes each one as CSV files per subsystem, zips the folder
 * and offers the zip for sharing. A load click clears the four record lists, sizes the progress
 * bar, and then calls AsyncReadArxiv for each ticked archive type. AsyncReadArxiv sends one read
 * request through AppShell.dataManager and waits on a TaskCompletionSource until LoadArxivData
 * stores the answer in the ReceiveArxiv_ fields, then repeats record by record. The collected
 * records are turned into DataTables by the two Save…OnFile methods and exported with CSV. The
 * folder is then zipped by the first of three try… methods that succeeds. The page publishes
 * itself as AppShell.arxivPageLoad, and a single pending TaskCompletionSource field links the
 * request side to LoadArxivData, so requests run one at a time.
 */
using SyvaRel.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Graphics.Text;
using System.IO.Compression;
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Data;
using Microsoft.Maui.Networking;

namespace SyvaRel.Views;

public partial class ArxivPageLoad : ContentPage
{
    /// <summary>
    /// Converter used to decode each received byte payload into an archive record structure.
    /// </summary>
    Converts CONVERTS = new Converts();

    public List<InfoListItemViewModel>? InfoData { get; set; }
    public ObservableCollection<InfoListItemViewModel.Grouping<string, InfoListItemViewModel>>? InfoGroups { get; set; }

    public ArxivPageLoad()
	{
		InitializeComponent();
        Title = "Архив";
        // The static reference is set before ShowInfoArxivData is called through it a few lines
        // below, so that call reaches this same instance.
        AppShell.arxivPageLoad = this;

        // Every date, time and checkbox change runs the same handler, so any edit to the period or
        // the archive selection re-evaluates the page state.
        StartPeriodDate_Picker.PropertyChanged += PeriodDate_PropertyChanged;
        StartPeriodTime_Picker.PropertyChanged += PeriodDate_PropertyChanged;
        EndPeriodDate_Picker.PropertyChanged += PeriodDate_PropertyChanged;
        EndPeriodTime_Picker.PropertyChanged += PeriodDate_PropertyChanged;
        Chasovue_CheckBox.PropertyChanged += PeriodDate_PropertyChanged;
        Sytochnue_CheckBox.PropertyChanged += PeriodDate_PropertyChanged;
        Mesyachnue_CheckBox.PropertyChanged += PeriodDate_PropertyChanged;
        Summarnue_CheckBox.PropertyChanged += PeriodDate_PropertyChanged;

        InfoArxivListView.BindingContext = new InfoListItemViewModel();
        InfoArxivListView.GroupHeaderTemplate = CreateGroupHeaderTemplate();
        // The template factory gets this page as its root so the item templates it builds can
        // reach page members.
        InfoArxivListView.ItemTemplate = new DataTemplate(new ItemTemplateFactory { root = this }.LoadDataTemplate);
        InfoData = new List<InfoListItemViewModel>();

        AppShell.arxivPageLoad.ShowInfoArxivData();

        // PodSystemPicker is created by its field initializer before this constructor body runs,
        // so it already exists when its items are filled here.
        AppShell.pokazaniyaFunctions.PriparePokazViewFromConfigurationString(PodSystemPicker);

        // Runs the change handler once with null sender and arguments, so the page state matches
        // the initial picker values before the user edits anything.
        PeriodDate_PropertyChanged(null, null);
    }

    /// <summary>
    /// A code-created picker that only holds the subsystem names; the save methods loop over its
    /// Items, producing one CSV file per entry.
    /// </summary>
    Picker PodSystemPicker = new Picker();

    /// <summary>
    /// Refills the subsystem names so that later exports use the current configuration.
    /// </summary>
    public void ShowPodSystemsInPicker()
    {
        AppShell.pokazaniyaFunctions.PriparePokazViewFromConfigurationString(PodSystemPicker);
    }

    /// <summary>
    /// Each call installs a fresh TaskCompletionSource and waits on it, so LoadArxivData can only
    /// complete the most recent wait.
    /// </summary>
    public async Task WaitForArxivAnswerAsync()
    {
        _arxivAnswerTcs = new TaskCompletionSource<bool>();
        await _arxivAnswerTcs.Task;
    }
    /// <summary>
    /// Null until the first request; LoadArxivData uses ?. on it, so an answer that arrives with no
    /// wait ever set up only updates the stored fields.
    /// </summary>
    private TaskCompletionSource<bool>? _arxivAnswerTcs;

    /// <summary>
    /// Reads one archive record per call and recurses on the date of the record just read, so the
    /// list grows until the device stops answering with data or a record falls after the end of the
    /// range. Returns false only when a record holds a date that DateTime rejects; in every other
    /// case it returns true with whatever records were collected. ParamReadArxiv selects how the
    /// date is compared: the first call uses MoreOrEqual, and each recursive call uses MoreNotEqual
    /// on the previous record's date so that record is not returned again.
    /// </summary>
    async Task<bool> AsyncReadArxiv(int ArxivNum, byte ParamReadArxiv, Structures.datetime ArxivDateTime, object ListArxiv, Type StructuresTypeOfObject)
    {
        // The wait is set up before the request, so a quick answer cannot come before it.
        Task answer = WaitForArxivAnswerAsync();
        // The answer arrives through LoadArxivData, which fills ReceiveArxiv_Option1 and
        // ReceiveArxiv_Data before completing the wait.
        AppShell.dataManager.ReadArxivData(ArxivNum, ParamReadArxiv, ArxivDateTime);
        await answer;

        // Any other option value ends the chain and returns true, keeping the records already
        // added.
        if (ReceiveArxiv_Option1 == 1)//если архив пришел
        {
            // добавить приращение
            AppShell.ProgressBarIncrement();

            // The end bound is rebuilt from the pickers on every call and has hour precision, with
            // minutes and seconds set to zero.
            DateTime EndDateTime = new DateTime(EndPeriodDate_Picker.Date.Value.Year, EndPeriodDate_Picker.Date.Value.Month, EndPeriodDate_Picker.Date.Value.Day, EndPeriodTime_Picker.Time.Value.Hours, 0, 0);
            // The type argument chooses the decoding; any type other than PokazaniyaTable is
            // handled as SummarnueTable.
            if (StructuresTypeOfObject == typeof(Structures.PokazaniyaTable))
            {
                // The payload is decoded into the shared AppShell field and then read back into a
                // local for the date check and the list.
                AppShell.ReadArxivPokazaniyaTable = (Structures.PokazaniyaTable)CONVERTS.ByteToStructura(ReceiveArxiv_Data, AppShell.ReadArxivPokazaniyaTable);
                Structures.PokazaniyaTable TempPokazaniyaTable = AppShell.ReadArxivPokazaniyaTable;
                DateTime NowDateTime;
                try
                {
                    // The device year is an offset from 2000 (24 becomes 2024). An impossible
                    // month, day or hour makes the constructor throw, which the catch turns into a
                    // false result.
                    NowDateTime = new DateTime(TempPokazaniyaTable.date_time.Year + 2000, TempPokazaniyaTable.date_time.Month, TempPokazaniyaTable.date_time.Day, TempPokazaniyaTable.date_time.Hour, 0, 0);
                }
                catch
                {
                    return false;
                }
                // The comparison uses <=, so a record stamped exactly at the end hour is kept,
                // while the first record after it is dropped and ends the chain.
                if (NowDateTime <= EndDateTime)//если дата записи меньше чем дата окончания запроса
                {
                    ((List<Structures.PokazaniyaTable>)ListArxiv).Add(TempPokazaniyaTable);
                    // Recursion depth grows with the number of records read, and each level awaits
                    // the next before it returns.
                    return await AsyncReadArxiv(ArxivNum, DataManager.MoreNotEqual, TempPokazaniyaTable.date_time, ListArxiv, StructuresTypeOfObject);
                }
                else
                    return true;
            }
            else
            {
                // Same flow as the PokazaniyaTable branch, but for summary records.
                AppShell.ReadArxivSummarnueTable = (Structures.SummarnueTable)CONVERTS.ByteToStructura(ReceiveArxiv_Data, AppShell.ReadArxivSummarnueTable);
                Structures.SummarnueTable TempSummarnueTable = AppShell.ReadArxivSummarnueTable;
                DateTime NowDateTime;
                try
                {
                    // Same year offset and the same false result on an invalid date as in the
                    // hourly branch.
                    NowDateTime = new DateTime(TempSummarnueTable.date_time.Year + 2000, TempSummarnueTable.date_time.Month, TempSummarnueTable.date_time.Day, TempSummarnueTable.date_time.Hour, 0, 0);
                }
                catch
                {
                    return false;
                }
                if (NowDateTime <= EndDateTime)//если дата записи меньше чем дата окончания запроса
                {
                    ((List<Structures.SummarnueTable>)ListArxiv).Add(TempSummarnueTable);
                    return await AsyncReadArxiv(ArxivNum, DataManager.MoreNotEqual, TempSummarnueTable.date_time, ListArxiv, StructuresTypeOfObject);
                }
                else
                    return true;
            }
        }
        return true;
    }

    /// <summary>
    /// Record lists filled by AsyncReadArxiv for each archive type. They are public and are cleared
    /// at the start of every load.
    /// </summary>
    public List<Structures.PokazaniyaTable> ChasovueArxiv   = new List<Structures.PokazaniyaTable>();
    public List<Structures.PokazaniyaTable> SytochnueArxiv  = new List<Structures.PokazaniyaTable>();
    public List<Structures.PokazaniyaTable> MesyachnueArxiv = new List<Structures.PokazaniyaTable>();
    public List<Structures.SummarnueTable> SummarnueArxiv   = new List<Structures.SummarnueTable>();

    /// <summary>
    /// Runs the whole export. The archive types are read in a fixed order (hourly, daily, monthly,
    /// summary), each one is saved right after it is read, and the first read or save failure
    /// closes the progress popup, shows an alert and stops the load.
    /// </summary>
    async void LoadArxivButton_Clicked(object sender, EventArgs e)
    {
        ChasovueArxiv.Clear();
        SytochnueArxiv.Clear();
        MesyachnueArxiv.Clear();
        SummarnueArxiv.Clear();

        // The folder name carries the device serial number and the current time in the order
        // seconds, minutes, hours, day, month, year, so repeated loads create different folders.
        string ArxivFolderName = "ArxivFolder_#" + AppShell.LoadTable.Serial_number.ToString() + "_" + DateTime.Now.ToString("ssmmHHddMMyyyy");
        string SourceFolderPath = Path.Combine(AppShell.ApplicationPath, ArxivFolderName);
        try
        {
            // A failure to create the folder is ignored here; it shows up later as a failed CSV
            // export.
            Directory.CreateDirectory(SourceFolderPath);
        }
        catch
        {

        }

        // Посчитать количество запрашиваемых записей для прогрессбара
        int CountOfRecord = 0;
        DateTime StartDateTime = new DateTime(StartPeriodDate_Picker.Date.Value.Year, StartPeriodDate_Picker.Date.Value.Month, StartPeriodDate_Picker.Date.Value.Day, StartPeriodTime_Picker.Time.Value.Hours, 0, 0);
        DateTime EndDateTime = new DateTime(EndPeriodDate_Picker.Date.Value.Year, EndPeriodDate_Picker.Date.Value.Month, EndPeriodDate_Picker.Date.Value.Day, EndPeriodTime_Picker.Time.Value.Hours, 0, 0);
        if (Chasovue_CheckBox.IsChecked == true)
        {
            CountOfRecord += (int)((EndDateTime - StartDateTime).TotalHours);
        }
        if (Sytochnue_CheckBox.IsChecked == true)
        {
            CountOfRecord += (int)(EndDateTime - StartDateTime).TotalDays;
        }
        if (Mesyachnue_CheckBox.IsChecked == true)
        {
            // Months are approximated as 30 days, so a 90-day range counts 3 monthly records.
            CountOfRecord += (int)((EndDateTime - StartDateTime).TotalDays / 30);
        }
        if (Summarnue_CheckBox.IsChecked == true)
        {
            CountOfRecord += (int)((EndDateTime - StartDateTime).TotalDays);
        }
        AppShell.openConnectionContent(this, "Загрузка архива ...");
        // Math.Max keeps the divisor at least 1 when no type is ticked, the range is shorter than
        // one unit, or the end is before the start. For 50 steps each increment is 2 percent.
        AppShell.ProgressBarClearAndSetDivides(100.0 / Math.Max(CountOfRecord, 1));

        // The request start date uses the same year offset that AsyncReadArxiv reverses, so 2024
        // is sent as 24; minutes and seconds are always zero.
        Structures.datetime ArxivDateTime = new Structures.datetime();
        ArxivDateTime.Year = (byte)(StartPeriodDate_Picker.Date.Value.Year - 2000);
        ArxivDateTime.Month = (byte)(StartPeriodDate_Picker.Date.Value.Month);
        ArxivDateTime.Day = (byte)(StartPeriodDate_Picker.Date.Value.Day);
        ArxivDateTime.Minute = 0;
        ArxivDateTime.Second = 0;
        if (Chasovue_CheckBox.IsChecked == true)//если запрос на часовой архив
        {
            // The start hour is set only in this hourly branch.
            ArxivDateTime.Hour = (byte)(StartPeriodTime_Picker.Time.Value.Hours);
            if (!await AsyncReadArxiv(DataManager.ChasovueRow, DataManager.MoreOrEqual, ArxivDateTime, ChasovueArxiv, typeof(Structures.PokazaniyaTable)))
            {
                // The load ends here, so its progress popup closes before the error is shown.
                AppShell.closeConnectionContent(0);
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка в базе данных. Часовые данные не корректны", "OK");
                return;
            }
            else
            {
                // The description text is appended to each subsystem name to form the file name,
                // so every subsystem gets its own CSV file for this archive.
                if (!SavePokazaniyaTableOnFile(ChasovueArxiv, SourceFolderPath,
                    ". Часовой архив с " + StartPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + StartPeriodTime_Picker.Time.Value.Hours.ToString() + "ч по " + EndPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + EndPeriodTime_Picker.Time.Value.Hours.ToString() + "ч",
                   AppShell.pokazaniyaFunctions.ChasovueTemperatura, AppShell.pokazaniyaFunctions.ChasovueDavlenie, AppShell.pokazaniyaFunctions.ChasovueObemnui_rasxod, AppShell.pokazaniyaFunctions.ChasovueMassovui_rasxod, AppShell.pokazaniyaFunctions.ChasovueEnergi,
                   AppShell.pokazaniyaFunctions.ChasovueObemnui_rasxod_ed, AppShell.pokazaniyaFunctions.ChasovueMassovui_rasxod_ed, AppShell.pokazaniyaFunctions.ChasovueEnergi_ed))
                {
                    AppShell.closeConnectionContent(0);
                    await Shell.Current.DisplayAlert("Ошибка", "Ошибка сохранения файла. Нет доступа.", "OK");
                    return;
                }
            }
        }
        if (Sytochnue_CheckBox.IsChecked == true)//если запрос на суточный архив
        {
            if (!await AsyncReadArxiv(DataManager.SytochnueRow, DataManager.MoreOrEqual, ArxivDateTime, SytochnueArxiv, typeof(Structures.PokazaniyaTable)))
            {
                AppShell.closeConnectionContent(0);
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка в базе данных. Суточные данные не корректны", "OK");
                return;
            }
            else
            {
                if (!SavePokazaniyaTableOnFile(SytochnueArxiv, SourceFolderPath,
                    ". Суточный архив с " + StartPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + StartPeriodTime_Picker.Time.Value.Hours.ToString() + "ч по " + EndPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + EndPeriodTime_Picker.Time.Value.Hours.ToString() + "ч",
                    AppShell.pokazaniyaFunctions.SytochnueTemperatura, AppShell.pokazaniyaFunctions.SytochnueDavlenie, AppShell.pokazaniyaFunctions.SytochnueObemnui_rasxod, AppShell.pokazaniyaFunctions.SytochnueMassovui_rasxod, AppShell.pokazaniyaFunctions.SytochnueEnergi,
                    AppShell.pokazaniyaFunctions.SytochnueObemnui_rasxod_ed, AppShell.pokazaniyaFunctions.SytochnueMassovui_rasxod_ed, AppShell.pokazaniyaFunctions.SytochnueEnergi_ed))
                {
                    AppShell.closeConnectionContent(0);
                    await Shell.Current.DisplayAlert("Ошибка", "Ошибка сохранения файла. Нет доступа.", "OK");
                    return;
                }
            }
        }
        if (Mesyachnue_CheckBox.IsChecked == true)//если запрос на месячный архив
        {
            if (!await AsyncReadArxiv(DataManager.MesyachnueRow, DataManager.MoreOrEqual, ArxivDateTime, MesyachnueArxiv, typeof(Structures.PokazaniyaTable)))
            {
                AppShell.closeConnectionContent(0);
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка в базе данных. Месячные данные не корректны", "OK");
                return;
            }
            else
            {
                if (!SavePokazaniyaTableOnFile(MesyachnueArxiv, SourceFolderPath,
                    ". Месячный архив с " + StartPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + StartPeriodTime_Picker.Time.Value.Hours.ToString() + "ч по " + EndPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + EndPeriodTime_Picker.Time.Value.Hours.ToString() + "ч",
                    AppShell.pokazaniyaFunctions.MesyachnueTemperatura, AppShell.pokazaniyaFunctions.MesyachnueDavlenie, AppShell.pokazaniyaFunctions.MesyachnueObemnui_rasxod, AppShell.pokazaniyaFunctions.MesyachnueMassovui_rasxod, AppShell.pokazaniyaFunctions.MesyachnueEnergi,
                    AppShell.pokazaniyaFunctions.MesyachnueObemnui_rasxod_ed, AppShell.pokazaniyaFunctions.MesyachnueMassovui_rasxod_ed, AppShell.pokazaniyaFunctions.MesyachnueEnergi_ed))
                {
                    AppShell.closeConnectionContent(0);
                    await Shell.Current.DisplayAlert("Ошибка", "Ошибка сохранения файла. Нет доступа.", "OK");
                    return;
                }
            }
        }
        if (Summarnue_CheckBox.IsChecked == true)//если запрос на суммарный архив
        {
            // Summary records use their own structure type and a save method without the unit
            // arrays.
            if (!await AsyncReadArxiv(DataManager.SummarnueRow, DataManager.MoreOrEqual, ArxivDateTime, SummarnueArxiv, typeof(Structures.SummarnueTable)))
            {
                AppShell.closeConnectionContent(0);
                await Shell.Current.DisplayAlert("Ошибка", "Ошибка в базе данных. Суммарные (интегральные) данные не корректны", "OK");
                return;
            }
            else
            {
                if (!SaveSummarnueTableOnFile(SummarnueArxiv, SourceFolderPath,
                    ". Суммарный (интегральный) архив с " + StartPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + StartPeriodTime_Picker.Time.Value.Hours.ToString() + "ч по " + EndPeriodDate_Picker.Date.Value.ToString("dd.MM.yyyy") + " " + EndPeriodTime_Picker.Time.Value.Hours.ToString() + "ч"))
                {
                    AppShell.closeConnectionContent(0);
                    await Shell.Current.DisplayAlert("Ошибка", "Ошибка сохранения файла. Нет доступа.", "OK");
                    return;
                }
            }
        }

        // Проверяем записывается ли файл в папку Downloads. Нужно для средств общения с другими устройствами
        if (!await tryToSaveArxivInDownloadsPath(SourceFolderPath, ArxivFolderName))
        {
            if (!await tryToSaveArxivInProgramPath(SourceFolderPath, ArxivFolderName))
            {
                if (!await tryToSaveArxivInAppDataPath(SourceFolderPath, ArxivFolderName))
                {
                    AppShell.closeConnectionContent(0);
                    await Shell.Current.DisplayAlert("Ошибка", "Ошибка архивирования файлов", "OK");
                    return;
                }
            }
        }
        // Reached only when every ticked archive was read and saved and one zip attempt succeeded.
        AppShell.ProgressBarShowPercent(100);
    }

    /// <summary>
    /// Returns false on any exception, whether from zipping or from sharing, so the next location
    /// is tried even if a zip file was already written here. This is the only attempt that shows a
    /// success alert before sharing.
    /// </summary>
    async Task<bool> tryToSaveArxivInDownloadsPath(string SourceFolderPath, string ArxivFolderName)
    {
        string DestinationFilePath;
        DestinationFilePath = Path.Combine(AppShell.DirectoryDownloadsPath, ArxivFolderName + ".zip");
        try
        {
            // ZipFile.CreateFromDirectory throws if the destination file already exists, which
            // also sends the flow to the next location.
            ZipFile.CreateFromDirectory(SourceFolderPath, DestinationFilePath);
            await Shell.Current.DisplayAlert("Загрузка архива успешно завершена", "Файл с архивом '" + ArxivFolderName + ".zip" + "' сохранен в папку 'Загрузки'", "OK");
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = ArxivFolderName + ".zip",
                File = new ShareFile(DestinationFilePath)
            });
            return true;
        }
        catch (Exception Ex)
        {
            return false;
        }
    }
    /// <summary>
    /// Same as the Downloads attempt but writes next to the application folder and shows no alert
    /// before sharing.
    /// </summary>
    async Task<bool> tryToSaveArxivInProgramPath(string SourceFolderPath, string ArxivFolderName)
    {
        string DestinationFilePath;
        DestinationFilePath = Path.Combine(AppShell.ApplicationPath, ArxivFolderName + ".zip");
        try
        {
            ZipFile.CreateFromDirectory(SourceFolderPath, DestinationFilePath);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = ArxivFolderName + ".zip",
                File = new ShareFile(DestinationFilePath)
            });
            return true;
        }
        catch (Exception Ex)
        {
            return false;
        }
    }
    /// <summary>
    /// Last fallback; writes to the platform app data directory from MAUI FileSystem.
    /// </summary>
    async Task<bool> tryToSaveArxivInAppDataPath(string SourceFolderPath, string ArxivFolderName)
    {
        string DestinationFilePath;
        DestinationFilePath = Path.Combine(FileSystem.AppDataDirectory, ArxivFolderName + ".zip");
        try
        {
            ZipFile.CreateFromDirectory(SourceFolderPath, DestinationFilePath);
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = ArxivFolderName + ".zip",
                File = new ShareFile(DestinationFilePath)
            });
            return true;
        }
        catch (Exception Ex)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds one DataTable per subsystem index and exports it to CSV, returning false at the first
    /// failed export, so the remaining subsystems are not written. Each record is first expanded by
    /// ShowPokazaniyaTable into named items with values and units for that subsystem, and those
    /// items become the cells of one row.
    /// </summary>
    bool SavePokazaniyaTableOnFile(List<Structures.PokazaniyaTable> pokazaniyaTables, string path, string filename, string[] Temperatura, string[] Davlenie, string[] Obemnui_rasxod, string[] Massovui_rasxod, string[] Energi,
        string Obemnui_rasxod_ed, string Massovui_rasxod_ed, string Energi_ed)
    {
        // The number of files equals the number of picker items; with no items nothing is written
        // and the result is true.
        for (int TrubopNum = 0; TrubopNum < PodSystemPicker.Items.Count; TrubopNum++)
        {
            CSV csv = new CSV();
            DataTable dt = new DataTable();
            string PodSystemName = PodSystemPicker.Items[TrubopNum].ToString();
            // Columns are created from the first record's items only, so later records are assumed
            // to yield the same item names. With an empty record list the table gets no columns
            // and no rows, and the export still runs.
            bool createColums = false;
            for (int rowNum = 0; rowNum < pokazaniyaTables.Count; rowNum++)
            {
                var statusListItem = new List<PokazaniyaListViewModel>();
                AppShell.pokazaniyaFunctions.ShowPokazaniyaTable(statusListItem, TrubopNum, pokazaniyaTables[rowNum], AppShell.pokazaniyaFunctions.RazdelitelForSaveArxiv,
                    Temperatura, Davlenie, Obemnui_rasxod, Massovui_rasxod, Energi,
                    Obemnui_rasxod_ed, Massovui_rasxod_ed, Energi_ed);
                if (createColums == false)
                {
                    createColums = true;
                    DataColumn NumberColumn = new DataColumn();
                    // "Номер" is the 1-based row number and also the primary key, so each row
                    // needs a distinct value.
                    NumberColumn.DataType = System.Type.GetType("System.Int32");
                    NumberColumn.ColumnName = "Номер";
                    NumberColumn.ReadOnly = true;
                    NumberColumn.Unique = true;
                    // Добавляем столбец в таблицу 
                    dt.Columns.Add(NumberColumn);

                    for (int ColumTextnum = 0; ColumTextnum < statusListItem.Count; ColumTextnum++)
                    {
                        // Items in the "Нештатные ситуации" group get no column of their own; they
                        // are gathered into one text column added after all the value columns.
                        if (statusListItem[ColumTextnum].GroupName!="Нештатные ситуации")
                        {
                            DataColumn NewColumn = new DataColumn();
                            NewColumn.DataType = System.Type.GetType("System.String");
                            // The header joins the item name and its unit text, so cells are later
                            // found by name with FindColumFromName instead of by exact header.
                            NewColumn.ColumnName = statusListItem[ColumTextnum].Name + statusListItem[ColumTextnum].ValueED;
                            NewColumn.AutoIncrement = false;
                            NewColumn.ReadOnly = false;
                            NewColumn.Unique = false;
                            dt.Columns.Add(NewColumn);
                        }
                    }
                    DataColumn NewColumnWarnings = new DataColumn();
                    NewColumnWarnings.DataType = System.Type.GetType("System.String");
                    NewColumnWarnings.ColumnName = "Нештатные ситуации";
                    NewColumnWarnings.ReadOnly = false;
                    NewColumnWarnings.Unique = false;
                    dt.Columns.Add(NewColumnWarnings);
                    DataColumn[] PrimaryKeyColumn = new DataColumn[1];
                    PrimaryKeyColumn[0] = dt.Columns["Номер"];
                    dt.PrimaryKey = PrimaryKeyColumn;

                }
                DataRow myDataRow;
                myDataRow = dt.NewRow();
                // Row numbers follow the record order in the list, starting at 1.
                myDataRow["Номер"] = rowNum + 1;
                for (int ColumTextnum = 0; ColumTextnum < statusListItem.Count; ColumTextnum++)
                {
                    if (statusListItem[ColumTextnum].GroupName != "Нештатные ситуации")
                    {
                        // The column is looked up by substring of the item name, because the
                        // header also carries the unit suffix.
                        myDataRow[FindColumFromName(dt, statusListItem[ColumTextnum].Name)] = statusListItem[ColumTextnum].Value;
                    }
                    else
                    {
                        // The cell starts as DBNull, which turns into an empty string when
                        // concatenated, so two events A and B produce "A; B; ".
                        myDataRow["Нештатные ситуации"] += statusListItem[ColumTextnum].Name + "; ";
                    }

                }
                dt.Rows.Add(myDataRow);
            }

            // The path joins the folder, the subsystem name and the description text;
            // CSV.ExportToCSV reports failure through its bool result.
            if (!csv.ExportToCSV(path + "//" + PodSystemName + filename + ".csv", dt))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the first column, in table order, whose name contains the given text, or an empty
    /// string when none does. A short name that is part of a longer header can therefore match the
    /// wrong column.
    /// </summary>
    string FindColumFromName(DataTable table, string FindColumName)
    {
        foreach (DataColumn column in table.Columns)
        {
            if (column.ColumnName.Contains(FindColumName)) return column.ColumnName;
        }
        return "";
    }

    /// <summary>
    /// Same per-subsystem export as the readings version, but with summary items from
    /// ShowSummarnueTable and no unit arrays or event column.
    /// </summary>
    bool SaveSummarnueTableOnFile(List<Structures.SummarnueTable> SummarnueTables, string path, string filename)
    {
        for (int TrubopNum = 0; TrubopNum < PodSystemPicker.Items.Count; TrubopNum++)
        {
            CSV csv = new CSV();
            DataTable dt = new DataTable();
            string PodSystemName = PodSystemPicker.Items[TrubopNum].ToString();
            bool createColums = false;
            for (int rowNum = 0; rowNum < SummarnueTables.Count; rowNum++)
            {
                var statusListItem = new List<PokazaniyaListViewModel>();
                AppShell.pokazaniyaFunctions.ShowSummarnueTable(statusListItem, TrubopNum, SummarnueTables[rowNum], AppShell.pokazaniyaFunctions.RazdelitelForSaveArxiv);
                if (createColums == false)
                {
                    createColums = true;
                    DataColumn NumberColumn = new DataColumn();
                    NumberColumn.DataType = System.Type.GetType("System.Int32");
                    NumberColumn.ColumnName = "Номер";
                    NumberColumn.ReadOnly = true;
                    NumberColumn.Unique = true;
                    // Добавляем столбец в таблицу 
                    dt.Columns.Add(NumberColumn);

                    for (int ColumTextnum = 0; ColumTextnum < statusListItem.Count; ColumTextnum++)
                    {
                        DataColumn NewColumn = new DataColumn();
                        NewColumn.DataType = System.Type.GetType("System.String");
                        NewColumn.ColumnName = statusListItem[ColumTextnum].Name + statusListItem[ColumTextnum].ValueED;
                        NewColumn.AutoIncrement = false;
                        NewColumn.ReadOnly = false;
                        NewColumn.Unique = false;
                        dt.Columns.Add(NewColumn);
                    }
                    DataColumn[] PrimaryKeyColumn = new DataColumn[1];
                    PrimaryKeyColumn[0] = dt.Columns["Номер"];
                    dt.PrimaryKey = PrimaryKeyColumn;

                }
                DataRow myDataRow;
                myDataRow = dt.NewRow();
                myDataRow["Номер"] = rowNum + 1;
                for (int ColumTextnum = 0; ColumTextnum < statusListItem.Count; ColumTextnum++)
                {
                    // Unlike the readings export, cells are addressed by the exact name plus unit
                    // header built from the first record.
                    myDataRow[statusListItem[ColumTextnum].Name + statusListItem[ColumTextnum].ValueED] = statusListItem[ColumTextnum].Value;
                }
                dt.Rows.Add(myDataRow);
            }

            if (!csv.ExportToCSV(path + "//" + PodSystemName + filename + ".csv", dt))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Last answer from the device, written by LoadArxivData and read by AsyncReadArxiv after its
    /// wait completes; Option1 equal to 1 marks a record that arrived.
    /// </summary>
    ushort ReceiveArxiv_Command;
    byte[] ReceiveArxiv_Data;
    byte ReceiveArxiv_Option1;

    /// <summary>
    /// Entry point for a received archive answer. It stores the three values before completing the
    /// wait, so the awaiting AsyncReadArxiv sees them when it resumes.
    /// </summary>
    public void LoadArxivData(ushort Command, byte[] DataReceive, byte Option1)
    {
        ReceiveArxiv_Command = Command;
        ReceiveArxiv_Data = DataReceive;
        ReceiveArxiv_Option1 = Option1;
        // TrySetResult ignores a second answer for a wait that is already complete instead of
        // throwing.
        _arxivAnswerTcs?.TrySetResult(true);
    }
}
