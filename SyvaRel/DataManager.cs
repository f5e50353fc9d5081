/*
 * Sends requests to a connected device and handles its replies, keeping the decoded results in
 * static tables on AppShell that the pages read. DataReceiveManager takes each reply's command
 * code, option bytes and payload. It picks a branch first by the page shown at that moment and
 * then by command, and decodes the payload with Converts into the matching table. Often it also
 * sends the next request itself, so multi-step reads and saves run as chains in which each reply
 * triggers the next command. The public one-line methods start these exchanges by sending a single
 * command, with a serialized structure as payload where one is needed. The same command number
 * leads to different follow-ups on different pages, so a change to one page's branch does not
 * carry over to the others.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

using System.Threading.Tasks;

namespace SyvaRel
{
    public class DataManager
    {
        /// <summary>
        /// Date and time last decoded from a reply to 26, or from a reply to 25 with status 1. It
        /// is also the template handed to ByteToStructura for those decodes, and it is passed to
        /// StartClock so the shell clock runs from the device's time.
        /// </summary>
        private Structures.datetime NowDateTime;

        /// <summary>
        /// Values for the ParamReadArxiv byte that ReadArxivData sends as Option1 of an archive
        /// request. The two-argument ReadArxivData overload always uses MoreOrEqual.
        /// </summary>
        public const byte MoreOrEqual = 1;
        public const byte MoreNotEqual = 2;
        public const byte OnlyEqual = 3;

        /// <summary>
        /// Values of typeData for ReadArxivData, each mapped to one archive command: 0 to 50, 1 to
        /// 52, 2 to 54 and 3 to 56. Any other value sends no request.
        /// </summary>
        public const int ChasovueRow = 0;
        public const int SytochnueRow = 1;
        public const int MesyachnueRow = 2;
        public const int SummarnueRow = 3;

        /// <summary>
        /// Used in both directions. ByteToStructura decodes a reply payload, taking the current
        /// table value as its template, and StructuraToByte serializes a structure into a request
        /// payload.
        /// </summary>
        private Converts CONVERTS = new Converts();

        /// <summary>
        /// Nothing is requested on construction; the info chain starts only when StartGetData is
        /// called.
        /// </summary>
        public DataManager()
        {
        }

        /// <summary>
        /// Handles one device reply. Command is the reply's code and DataReceive its payload.
        /// Option1 carries a status, a subsystem index or a value handed on to the archive pages,
        /// depending on the command; Option2 is the split point of the terminal logs. The page
        /// blocks are tested in sequence. A case that returns ends the method, while a case that
        /// breaks falls through to the remaining checks. The result is 1 when a step ends a chain,
        /// whatever SendData returns when the step requests the next command, and 0 when nothing
        /// returned earlier.
        /// </summary>
        public async Task<int> DataReceiveManager(ushort Command, byte Option1, byte Option2, byte Option3, byte Option4, byte[] DataReceive)
        {
            // Read once, so every comparison below uses the page that was shown when the reply
            // arrived. It is null when Shell.Current is null or has no page yet.
            Page CurrentPage = Shell.Current?.CurrentPage;

            // The info page loads everything in one chain: 27, 24, 2, 26, 4, 9, then 5 once per
            // subsystem, then 7, 30, 32 and 6. Each case stores its table and requests the next,
            // so reordering breaks the chain unless the next command is moved with it. The chain
            // starts as the shell is shown: until the shell is on screen and has made its first page,
            // the info page, CurrentPage is null while AppShell.infoPage may still hold an earlier
            // connection's page.
            if (CurrentPage == AppShell.infoPage || CurrentPage == null)
            {
                // Replies with these codes are accepted on the info page without any action or
                // further request, and the break leads on to the remaining page checks.
                switch (Command)
                {
                    case 0:
                    case 1:
                    case 3:
                    case 8:
                    case 25:
                    case 28:
                    case 29:
                    case 31:
                        break;
                    // First link of the info chain, requested by StartGetData; the bar shows 10
                    // percent before the decode.
                    case 27:
                        AppShell.ProgressBarShowPercent(10);
                        // ByteToStructura is given the current table value and its result is cast
                        // back to that table's type. Every decoded reply below follows the same
                        // pattern.
                        AppShell.MeasuringConfigTable = (Structures.measuringConfigTable)CONVERTS.ByteToStructura(DataReceive, AppShell.MeasuringConfigTable);
                        return await AppShell.SendData(null, 24, 0, 0, 0, 0);
                    case 24:
                        AppShell.InterfaceConfigTable = (Structures.interfaceConfigTable)CONVERTS.ByteToStructura(DataReceive, AppShell.InterfaceConfigTable);
                        return await AppShell.SendData(null, 2, 0, 0, 0, 0);
                    case 2:
                        AppShell.IdentificationTable = (Structures.IdentificationTable)CONVERTS.ByteToStructura(DataReceive, AppShell.IdentificationTable);
                        AppShell.ProgressBarShowPercent(20);
                        return await AppShell.SendData(null, 26, 0, 0, 0, 0);
                    case 26:
                        NowDateTime = (Structures.datetime)CONVERTS.ByteToStructura(DataReceive, NowDateTime);
                        // The shell clock starts from the device's date and time before the load
                        // table is requested.
                        AppShell.appShell.appShellViewModel.StartClock(NowDateTime);
                        AppShell.ProgressBarShowPercent(30);
                        return await AppShell.SendData(null, 4, 0, 0, 0, 0);
                    case 4:
                        AppShell.LoadTable = (Structures.LoadTable)CONVERTS.ByteToStructura(DataReceive, AppShell.LoadTable);
                        AppShell.ProgressBarShowPercent(40);
                        return await AppShell.SendData(null, 9, 0, 0, 0, 0);
                    case 9:
                        AppShell.NotSecurityOptionsTable = (Structures.NotSecurityOptionsTable)CONVERTS.ByteToStructura(DataReceive, AppShell.NotSecurityOptionsTable);
                        AppShell.ProgressBarShowPercent(50);
                        // The subsystem loop begins here. The counter is reset to 0, and if
                        // LoadTable reports any subsystems, command 5 is sent with index 0 in
                        // Option1. With a count of 0 the chain skips straight to 7.
                        AppShell.AlgoritmsCountLoadedSystemTY = 0;
                        if (AppShell.LoadTable.CountPodSystemsYchetaTY != AppShell.AlgoritmsCountLoadedSystemTY)
                        {
                            return await AppShell.SendData(null, 5, AppShell.AlgoritmsCountLoadedSystemTY, 0, 0, 0);
                        }
                        return await AppShell.SendData(null, 7, 0, 0, 0, 0);
                    case 5:
                        AppShell.ProgressBarShowPercent(60);
                        try
                        {
                            // Each reply to 5 is stored in the slot named by its own Option1,
                            // while the counter only counts replies. With CountPodSystemsYchetaTY
                            // = 3, requests go out for 0, 1 and 2, and the third reply, which
                            // brings the counter to 3, requests 7 instead. The bar stays at 60 for
                            // the whole loop.
                            AppShell.PodSystemaYchetaTY[Option1] = (Structures.PodSystemaYchetaTY)CONVERTS.ByteToStructura(DataReceive, AppShell.PodSystemaYchetaTY[Option1]);
                            AppShell.AlgoritmsCountLoadedSystemTY++;
                            if (AppShell.LoadTable.CountPodSystemsYchetaTY != AppShell.AlgoritmsCountLoadedSystemTY)
                            {
                                return await AppShell.SendData(null, 5, AppShell.AlgoritmsCountLoadedSystemTY, 0, 0, 0);
                            }
                            return await AppShell.SendData(null, 7, 0, 0, 0, 0);
                        }
                        catch
                        {
                        }
                        // If storing the entry or sending the next request throws, the exception
                        // ends here and no further request is sent, so the info chain stops at
                        // this step.
                        break;
                    case 7:
                        // Kept as raw bytes rather than decoded. A new array of exactly the
                        // payload's length receives a copy, and an empty payload yields an empty
                        // array.
                        AppShell.ConfigurationVaribleString = new byte[DataReceive.Length];
                        DataReceive.CopyTo(AppShell.ConfigurationVaribleString, 0);
                        AppShell.ProgressBarShowPercent(70);
                        return await AppShell.SendData(null, 30, 0, 0, 0, 0);
                    case 30:
                        AppShell.TekyshieTable = (Structures.PokazaniyaTable)CONVERTS.ByteToStructura(DataReceive, AppShell.TekyshieTable);
                        AppShell.ProgressBarShowPercent(80);
                        return await AppShell.SendData(null, 32, 0, 0, 0, 0);
                    case 32:
                        AppShell.SummarnueTable = (Structures.SummarnueTable)CONVERTS.ByteToStructura(DataReceive, AppShell.SummarnueTable);
                        AppShell.ProgressBarShowPercent(90);
                        return await AppShell.SendData(null, 6, 0, 0, 0, 0);
                    case 6:
                        AppShell.StatusTable = (Structures.StatusTable)CONVERTS.ByteToStructura(DataReceive, AppShell.StatusTable);
                        AppShell.ProgressBarShowPercent(100);
                        // Last link: with every table filled, the info page renders them all and 1
                        // ends the chain.
                        AppShell.infoPage.ShowInfoData();
                        return 1;
                }
            }

            // Service actions report only a status in Option1: 1 for success, 0 for write
            // protection and 2 for an internal device error; any other value shows nothing. The
            // alerts are queued with BeginInvokeOnMainThread, which does not wait for them, and
            // each case breaks without sending a further request.
            if (CurrentPage == AppShell.servicePage)
            {
                switch (Command)
                {
                    // Reply to ClearArxivDevice.
                    case 41:
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            if (Option1 == 1)
                            {
                                Shell.Current.DisplayAlert("Готово", "Архив успешно очищен", "OK");
                            }
                            if (Option1 == 0)
                            {
                                Shell.Current.DisplayAlert("Ошибка", "Установлена защита от записи!", "OK");
                            }
                            if (Option1 == 2)
                            {
                                Shell.Current.DisplayAlert("Ошибка", "Внутренняя ошибка устройства - нет связи с МК!", "OK");
                            }
                        });
                        break;
                    // Reply to ClearNacoplenPokaz.
                    case 42:
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            if (Option1 == 1)
                            {
                                Shell.Current.DisplayAlert("Готово", "Накопленные показания успешно очищены", "OK");
                            }
                            if (Option1 == 0)
                            {
                                Shell.Current.DisplayAlert("Ошибка", "Установлена защита от записи!", "OK");
                            }
                            if (Option1 == 2)
                            {
                                Shell.Current.DisplayAlert("Ошибка", "Внутренняя ошибка устройства - нет связи с МК!", "OK");
                            }
                        });
                        break;
                    // Reply to SetDateTime. Only on status 1 is the payload decoded into
                    // NowDateTime and the clock restarted from it, inside the queued action.
                    case 25:
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            if (Option1 == 1)
                            {
                                NowDateTime = (Structures.datetime)CONVERTS.ByteToStructura(DataReceive, NowDateTime);
                                AppShell.appShell.appShellViewModel.StartClock(NowDateTime);
                                Shell.Current.DisplayAlert("Готово", "Дата и время успешно установлено", "OK");
                            }
                            if (Option1 == 2)
                            {
                                Shell.Current.DisplayAlert("Ошибка", "Внутренняя ошибка устройства - нет связи с МК!", "OK");
                            }
                            if (Option1 == 0)
                            {
                                Shell.Current.DisplayAlert("Ошибка", "Установлена защита от записи!", "OK");
                            }
                        });
                        break;
                }
            }

            // The current-readings page handles only 30, as requested by UpdateTekyshiePokazaniya;
            // other codes are not handled here.
            if (CurrentPage == AppShell.tekyshiePage && Command == 30)
            {
                AppShell.TekyshieTable = (Structures.PokazaniyaTable)CONVERTS.ByteToStructura(DataReceive, AppShell.TekyshieTable);
                AppShell.tekyshiePage.GetedNewTekyshieData();
                return 1;
            }

            // Same pattern for 32 on this page, as requested by UpdateNacoplenPokazaniya.
            if (CurrentPage == AppShell.nacoplenPage && Command == 32)
            {
                AppShell.SummarnueTable = (Structures.SummarnueTable)CONVERTS.ByteToStructura(DataReceive, AppShell.SummarnueTable);
                AppShell.nacoplenPage.GetedNewNacoplenData();
                return 1;
            }

            // The archive-loading page and the graph page take the raw payload, the command and
            // Option1, and parse them themselves; this method keeps no archive state for them. All
            // four archive commands sent by ReadArxivData are accepted.
            if (CurrentPage == AppShell.arxivPageLoad || CurrentPage == AppShell.grafikArxivPage)
            {
                switch (Command)
                {
                    case 50:
                    case 52:
                    case 54:
                    case 56:
                        // Only one of the two calls runs, chosen by which of the two pages is
                        // shown.
                        if (CurrentPage == AppShell.arxivPageLoad)
                        {
                            AppShell.arxivPageLoad.LoadArxivData(Command, DataReceive, Option1);
                        }
                        if (CurrentPage == AppShell.grafikArxivPage)
                        {
                            AppShell.grafikArxivPage.LoadArxivData(Command, DataReceive, Option1);
                        }
                        return 1;
                }
            }

            // This page accepts 50, 52 and 54 only; a reply to 56 is not handled here.
            if (CurrentPage == AppShell.arxivPageShow)
            {
                switch (Command)
                {
                    case 50:
                    case 52:
                    case 54:
                        // Option1 of 1 means the payload holds a record, which replaces
                        // ReadArxivPokazaniyaTable before the page redraws.
                        if (Option1 == 1)
                        {
                            AppShell.ReadArxivPokazaniyaTable = (Structures.PokazaniyaTable)CONVERTS.ByteToStructura(DataReceive, AppShell.ReadArxivPokazaniyaTable);
                            AppShell.arxivPageShow.ShowArxivPokazaniyaData();
                        }
                        else
                        {
                            // Any other Option1 keeps the previous table and changes only
                            // date_time.Month to 0. The change is made on a local variable, which
                            // is then assigned back to ReadArxivPokazaniyaTable before the page
                            // redraws.
                            Structures.PokazaniyaTable emptyTable = AppShell.ReadArxivPokazaniyaTable;
                            emptyTable.date_time.Month = 0;
                            AppShell.ReadArxivPokazaniyaTable = emptyTable;
                            AppShell.arxivPageShow.ShowArxivPokazaniyaData();
                        }
                        return 1;
                }
            }

            if (CurrentPage == AppShell.gsmPage)
            {
                switch (Command)
                {
                    // GSM refresh is a two-step chain started by ReadLogGSM: the reply to 90 fills
                    // GSMStatus, shows it and requests the log with 91.
                    case 90:
                        AppShell.GSMStatus = (Structures.GSMStatus)CONVERTS.ByteToStructura(DataReceive, AppShell.GSMStatus);
                        AppShell.gsmPage.ShowGSMStatus();
                        return await AppShell.SendData(null, 91, 0, 0, 0, 0);
                    case 91:
                        if (DataReceive.Length != 0)
                        {
                            // The text read from Option2 onward is placed before the text read
                            // from index 0 up to Option2, so the log starts at the split point.
                            string log = CONVERTS.GetStringFromBytes(DataReceive, Option2, DataReceive.Length);
                            log += CONVERTS.GetStringFromBytes(DataReceive, 0, Option2);
                            AppShell.gsmPage.ShowTerminalLog(log);
                        }
                        // The page's timer restarts after every log reply, empty or not; an empty
                        // payload only skips the log display.
                        AppShell.gsmPage.StartTimer();
                        break;
                    // Replies to GSMStartConnectToServer, GSMStopConnectToServer and SendSMS carry
                    // nothing to store and only restart the timer.
                    case 92:
                    case 93:
                    case 94:
                        AppShell.gsmPage.StartTimer();
                        break;
                }
            }

            if (CurrentPage == AppShell.wifiPage)
            {
                switch (Command)
                {
                    // Same two-step chain for Wi-Fi: ReadLogWIFI sends 110, and its reply stores
                    // WIFIStatus and requests the log with 111.
                    case 110:
                        AppShell.WIFIStatus = (Structures.WIFIStatus)CONVERTS.ByteToStructura(DataReceive, AppShell.WIFIStatus);
                        AppShell.wifiPage.ShowWIFIStatus();
                        return await AppShell.SendData(null, 111, 0, 0, 0, 0);
                    case 111:
                        if (DataReceive.Length != 0)
                        {
                            // Joined in the same order as the GSM log, starting from Option2.
                            string log = CONVERTS.GetStringFromBytes(DataReceive, Option2, DataReceive.Length);
                            log += CONVERTS.GetStringFromBytes(DataReceive, 0, Option2);
                            AppShell.wifiPage.ShowTerminalLog(log);
                        }
                        AppShell.wifiPage.StartTimer();
                        break;
                    // Replies to WIFIStartConnectToServer and WIFIStopConnectToServer only restart
                    // the timer.
                    case 112:
                    case 113:
                        AppShell.wifiPage.StartTimer();
                        break;
                }
            }

            // The four settings pages share one save-and-reload flow.
            // SaveLoadTableWithConfigString sends 14, and its reply starts the reload chain 4, 6,
            // 7, 30, 32. After that, every open page that shows this data is redrawn and the
            // overlay closes.
            if (CurrentPage == AppShell.paramColdWaterPage || CurrentPage == AppShell.datchikiTemperaturePage || CurrentPage == AppShell.datchikiDavleniyaPage || CurrentPage == AppShell.datchikiRasxodaPage)
            {
                switch (Command)
                {
                    case 14:
                        // Status 1 reports the save and rereads. Statuses 0 and 2 both show the
                        // write-protection alert yet still reread from 4, so the chain below runs
                        // in either case. A status above 3 breaks with no reread.
                        if (Option1 == 1)
                        {
                            AppShell.setMessageInConnectionContent("Настройки установлены. Идет загрузка...");
                            return await AppShell.SendData(null, 4, 0, 0, 0, 0);
                        }
                        if (Option1 == 0 || Option1 == 2)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                Shell.Current.DisplayAlert("Ошибка", "Установлена защита от записи!", "OK");
                            });
                            return await AppShell.SendData(null, 4, 0, 0, 0, 0);
                        }
                        if (Option1 == 3)
                        {
                            // Nothing more is read, so the overlay of the save closes here.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.closeConnectionContent(0);
                                Shell.Current.DisplayAlert("Ошибка", "Внутренняя ошибка устройства - нет связи с МК!", "OK");
                            });
                            return 1;
                        }
                        break;
                    case 4:
                        AppShell.LoadTable = (Structures.LoadTable)CONVERTS.ByteToStructura(DataReceive, AppShell.LoadTable);
                        return await AppShell.SendData(null, 6, 0, 0, 0, 0);
                    case 6:
                        AppShell.StatusTable = (Structures.StatusTable)CONVERTS.ByteToStructura(DataReceive, AppShell.StatusTable);
                        // The info page is redrawn only if it has been created; each null check
                        // below guards a page in the same way.
                        if (AppShell.infoPage != null)
                        {
                            AppShell.infoPage.ShowInfoData();
                        }
                        return await AppShell.SendData(null, 7, 0, 0, 0, 0);
                    case 7:
                        AppShell.ConfigurationVaribleString = new byte[DataReceive.Length];
                        DataReceive.CopyTo(AppShell.ConfigurationVaribleString, 0);
                        return await AppShell.SendData(null, 30, 0, 0, 0, 0);
                    case 30:
                        AppShell.TekyshieTable = (Structures.PokazaniyaTable)CONVERTS.ByteToStructura(DataReceive, AppShell.TekyshieTable);
                        if (AppShell.tekyshiePage != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.tekyshiePage.ShowPodSystemsInPicker();
                            });
                        }
                        return await AppShell.SendData(null, 32, 0, 0, 0, 0);
                    case 32:
                        AppShell.SummarnueTable = (Structures.SummarnueTable)CONVERTS.ByteToStructura(DataReceive, AppShell.SummarnueTable);
                        if (AppShell.nacoplenPage != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.nacoplenPage.ShowPodSystemsInPicker();
                            });
                        }
                        if (AppShell.datchikiTemperaturePage != null)
                        {
                            AppShell.datchikiTemperaturePage.ShowPeremens();
                        }
                        if (AppShell.datchikiDavleniyaPage != null)
                        {
                            AppShell.datchikiDavleniyaPage.ShowPeremens();
                        }
                        if (AppShell.datchikiRasxodaPage != null)
                        {
                            AppShell.datchikiRasxodaPage.ShowPeremens();
                        }
                        if (AppShell.paramColdWaterPage != null)
                        {
                            AppShell.paramColdWaterPage.ShowColdWaterOptions();
                        }
                        // The overlay closes only here at the end of the chain, with 0 as the
                        // argument, while the options save below passes 700.
                        AppShell.closeConnectionContent(0);
                        return 1;
                }
            }

            // Options are saved in two stages. SaveLoadTable sends 20, and its reply leads through
            // 6 to SaveNotSecurityOptionsTable, which sends 22. The overlay progress goes 33, 66
            // and 100 across these replies. A reload started with UpdateLoadTable on this page
            // runs 4 and then 9.
            if (CurrentPage == AppShell.optionsPage)
            {
                switch (Command)
                {
                    case 20:
                        // Status 1 only advances the progress, while 0 and 3 close the overlay
                        // with an alert. Whatever the status, the payload is then decoded into
                        // LoadTable, the options are shown and 6 is requested.
                        if (Option1 == 1)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.setProgressInConnectionContent(33d);
                            });
                        }
                        if (Option1 == 0)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.closeConnectionContent(0);
                                Shell.Current.DisplayAlert("Ошибка", "Установлена защита от записи!", "OK");
                            });
                        }
                        if (Option1 == 3)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.closeConnectionContent(0);
                                Shell.Current.DisplayAlert("Ошибка", "Внутренняя ошибка устройства - нет связи с МК!", "OK");
                            });
                        }
                        AppShell.LoadTable = (Structures.LoadTable)CONVERTS.ByteToStructura(DataReceive, AppShell.LoadTable);
                        if (AppShell.optionsPage != null)
                        {
                            AppShell.optionsPage.ShowOptions();
                        }
                        return await AppShell.SendData(null, 6, 0, 0, 0, 0);
                    case 6:
                        AppShell.StatusTable = (Structures.StatusTable)CONVERTS.ByteToStructura(DataReceive, AppShell.StatusTable);
                        if (AppShell.infoPage != null)
                        {
                            AppShell.infoPage.ShowInfoData();
                        }
                        AppShell.setProgressInConnectionContent(66d);
                        // SaveNotSecurityOptionsTable is async void, so 1 is returned without
                        // waiting for command 22 to be sent.
                        SaveNotSecurityOptionsTable();
                        return 1;
                    case 22:
                        // Any status other than 1 closes the overlay with the internal-error alert
                        // and ends the save. Only status 1 decodes the payload into
                        // NotSecurityOptionsTable.
                        if (Option1 != 1)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.closeConnectionContent(0);
                                Shell.Current.DisplayAlert("Ошибка", "Внутренняя ошибка устройства - нет связи с МК!", "OK");
                            });
                            return 1;
                        }
                        AppShell.NotSecurityOptionsTable = (Structures.NotSecurityOptionsTable)CONVERTS.ByteToStructura(DataReceive, AppShell.NotSecurityOptionsTable);
                        if (AppShell.optionsPage != null)
                        {
                            AppShell.optionsPage.ShowNotSecurityOptions();
                        }
                        AppShell.setMessageInConnectionContent("Настройки успешно установлены");
                        AppShell.setProgressInConnectionContent(100d);
                        // After the success message and full progress are set, the overlay is
                        // closed with 700, where the other branches pass 0.
                        AppShell.closeConnectionContent(700);
                        return 1;
                    case 4:
                        AppShell.LoadTable = (Structures.LoadTable)CONVERTS.ByteToStructura(DataReceive, AppShell.LoadTable);
                        return await AppShell.SendData(null, 9, 0, 0, 0, 0);
                    case 9:
                        AppShell.NotSecurityOptionsTable = (Structures.NotSecurityOptionsTable)CONVERTS.ByteToStructura(DataReceive, AppShell.NotSecurityOptionsTable);
                        if (AppShell.optionsPage != null)
                        {
                            AppShell.optionsPage.ShowOptions();
                            AppShell.optionsPage.ShowNotSecurityOptions();
                        }
                        // The reload ends after 9 with a break, so this reply falls through to the
                        // final 0 even though the options are shown.
                        break;
                }
            }

            if (CurrentPage == AppShell.algoritmsPage)
            {
                switch (Command)
                {
                    // Replies to AlgoritmsAddPodSystemaYchetaTY (15) and AlgoritmsDelete (16).
                    // Status 0 shows a subsystem error, 1 rereads the tables from 4, and 2 or any
                    // other value shows an alert. Every status except 1 returns 1 with no reread.
                    case 15:
                    case 16:
                        switch (Option1)
                        {
                            case 0:
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    Shell.Current.DisplayAlert("Подсистемы учета", "Ошибка в подсистемах учета ТЭ", "OK");
                                });
                                break;
                            case 1:
                                return await AppShell.SendData(null, 4, 0, 0, 0, 0);
                            case 2:
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    Shell.Current.DisplayAlert("Готово", "Установлена защита от записи!", "OK");
                                });
                                break;
                            default:
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    Shell.Current.DisplayAlert("Готово", "Внутренняя ошибка устройства - нет связи с МК!", "OK");
                                });
                                break;
                        }
                        return 1;
                    case 4:
                        AppShell.LoadTable = (Structures.LoadTable)CONVERTS.ByteToStructura(DataReceive, AppShell.LoadTable);
                        return await AppShell.SendData(null, 6, 0, 0, 0, 0);
                    case 6:
                        AppShell.StatusTable = (Structures.StatusTable)CONVERTS.ByteToStructura(DataReceive, AppShell.StatusTable);
                        if (AppShell.infoPage != null)
                        {
                            AppShell.infoPage.ShowInfoData();
                        }
                        return await AppShell.SendData(null, 7, 0, 0, 0, 0);
                    case 7:
                        AppShell.ConfigurationVaribleString = new byte[DataReceive.Length];
                        DataReceive.CopyTo(AppShell.ConfigurationVaribleString, 0);
                        return await AppShell.SendData(null, 30, 0, 0, 0, 0);
                    // Same reload chain as on the settings pages, but no overlay is closed when it
                    // ends.
                    case 30:
                        AppShell.TekyshieTable = (Structures.PokazaniyaTable)CONVERTS.ByteToStructura(DataReceive, AppShell.TekyshieTable);
                        if (AppShell.tekyshiePage != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.tekyshiePage.ShowPodSystemsInPicker();
                            });
                        }
                        return await AppShell.SendData(null, 32, 0, 0, 0, 0);
                    case 32:
                        // Besides the pages refreshed by the settings chain, the final step also
                        // refreshes this page and the subsystem pickers on the add, archive and
                        // graph pages.
                        AppShell.SummarnueTable = (Structures.SummarnueTable)CONVERTS.ByteToStructura(DataReceive, AppShell.SummarnueTable);
                        if (AppShell.nacoplenPage != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.nacoplenPage.ShowPodSystemsInPicker();
                            });
                        }
                        if (AppShell.paramColdWaterPage != null)
                        {
                            AppShell.paramColdWaterPage.ShowColdWaterOptions();
                        }
                        if (AppShell.datchikiTemperaturePage != null)
                        {
                            AppShell.datchikiTemperaturePage.ShowPeremens();
                        }
                        if (AppShell.datchikiDavleniyaPage != null)
                        {
                            AppShell.datchikiDavleniyaPage.ShowPeremens();
                        }
                        if (AppShell.datchikiRasxodaPage != null)
                        {
                            AppShell.datchikiRasxodaPage.ShowPeremens();
                        }
                        // Called directly, while the picker refreshes around it are queued on the
                        // main thread.
                        AppShell.algoritmsPage.AlgoritmsLoadAllPodsystemsTY();
                        if (AppShell.addNewPodsystemPage != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.addNewPodsystemPage.AlgoritmsLoadCountNotUsedChenals();
                            });
                        }
                        if (AppShell.arxivPageShow != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.arxivPageShow.ShowPodSystemsInPicker();
                            });
                        }
                        if (AppShell.arxivPageLoad != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.arxivPageLoad.ShowPodSystemsInPicker();
                            });
                        }
                        if (AppShell.grafikArxivPage != null)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                AppShell.grafikArxivPage.ShowPodSystemsInPicker();
                            });
                        }
                        return 1;
                }
            }

            // Reached when no branch returned: the page or command matched nothing, or a case
            // ended with break.
            return 0;
        }

        /// <summary>
        /// Starts the info chain by requesting 27. It is async void, so callers can neither await
        /// it nor see SendData's result; the same holds for every sender below.
        /// </summary>
        public async void StartGetData()
        {
            await AppShell.SendData(null, 27, 0, 0, 0, 0);
        }

        /// <summary>
        /// Requests 4 alone, and what follows depends on the page shown when the reply arrives. The
        /// options page goes on to 9 and stops. The settings and algorithm pages continue with 6
        /// and the rest of their reload. The info page continues with 9 and the remaining chain.
        /// </summary>
        public async void UpdateLoadTable()
        {
            await AppShell.SendData(null, 4, 0, 0, 0, 0);
        }

        /// <summary>
        /// Requests 6 alone; as with UpdateLoadTable, the follow-up is chosen by the page shown.
        /// </summary>
        public async void UpdateInfo()
        {
            await AppShell.SendData(null, 6, 0, 0, 0, 0);
        }

        public async void UpdateTekyshiePokazaniya()
        {
            await AppShell.SendData(null, 30, 0, 0, 0, 0);
        }

        public async void UpdateNacoplenPokazaniya()
        {
            await AppShell.SendData(null, 32, 0, 0, 0, 0);
        }

        public async void ReadArxivData(int typeData, byte ParamReadArxiv, Structures.datetime ArxivDateTime)
        {
            // The date and time are serialized as the request payload, typeData picks the command
            // and ParamReadArxiv goes as Option1. For example, SytochnueRow with MoreOrEqual sends
            // 52 with Option1 = 1.
            byte[] data = CONVERTS.StructuraToByte(ArxivDateTime);
            switch (typeData)
            {
                case ChasovueRow:
                    await AppShell.SendData(data, 50, ParamReadArxiv, 0, 0, 0);
                    break;
                case SytochnueRow:
                    await AppShell.SendData(data, 52, ParamReadArxiv, 0, 0, 0);
                    break;
                case MesyachnueRow:
                    await AppShell.SendData(data, 54, ParamReadArxiv, 0, 0, 0);
                    break;
                case SummarnueRow:
                    await AppShell.SendData(data, 56, ParamReadArxiv, 0, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// Fixes ParamReadArxiv at MoreOrEqual and returns without waiting for the send.
        /// </summary>
        public void ReadArxivData(int typeData, Structures.datetime ArxivDateTime)
        {
            ReadArxivData(typeData, MoreOrEqual, ArxivDateTime);
        }

        public async void GSMStartConnectToServer()
        {
            await AppShell.SendData(null, 92, 0, 0, 0, 0);
        }

        public async void GSMStopConnectToServer()
        {
            await AppShell.SendData(null, 93, 0, 0, 0, 0);
        }

        /// <summary>
        /// The text goes as the payload through GetBytesFromASCIIString; the reply to 94 only
        /// restarts the GSM timer.
        /// </summary>
        public async void SendSMS(string SendSMStext)
        {
            await AppShell.SendData(CONVERTS.GetBytesFromASCIIString(SendSMStext), 94, 0, 0, 0, 0);
        }

        public async void ReadLogGSM()
        {
            await AppShell.SendData(null, 90, 0, 0, 0, 0);
        }

        public async void WIFIStartConnectToServer()
        {
            await AppShell.SendData(null, 112, 0, 0, 0, 0);
        }

        public async void WIFIStopConnectToServer()
        {
            await AppShell.SendData(null, 113, 0, 0, 0, 0);
        }

        public async void ReadLogWIFI()
        {
            await AppShell.SendData(null, 110, 0, 0, 0, 0);
        }

        /// <summary>
        /// The reply to 41 is handled on the service page, where Option1 picks the alert.
        /// </summary>
        public async void ClearArxivDevice()
        {
            await AppShell.SendData(null, 41, 0, 0, 0, 0);
        }

        /// <summary>
        /// The reply to 42 is handled on the service page, like 41.
        /// </summary>
        public async void ClearNacoplenPokaz()
        {
            await AppShell.SendData(null, 42, 0, 0, 0, 0);
        }

        /// <summary>
        /// Sends 25 with the serialized date and time. On status 1, the service page restarts the
        /// clock from the reply's payload.
        /// </summary>
        public async void SetDateTime(Structures.datetime DateTimeStruct)
        {
            await AppShell.SendData(CONVERTS.StructuraToByte(DateTimeStruct), 25, 0, 0, 0, 0);
        }

        /// <summary>
        /// Sends the whole LoadTable with 14; the settings pages handle the reply and reread all
        /// tables.
        /// </summary>
        public async void SaveLoadTableWithConfigString()
        {
            await AppShell.SendData(CONVERTS.StructuraToByte(AppShell.LoadTable), 14, 0, 0, 0, 0);
        }

        /// <summary>
        /// Sends LoadTable with 20. The options page handles the reply and continues through 6 to
        /// the second stage of the save.
        /// </summary>
        public async void SaveLoadTable()
        {
            await AppShell.SendData(CONVERTS.StructuraToByte(AppShell.LoadTable), 20, 0, 0, 0, 0);
        }

        /// <summary>
        /// Sends NotSecurityOptionsTable with 22. It is called by the options save after the reply
        /// to 6, and the reply to 22 ends that save.
        /// </summary>
        public async void SaveNotSecurityOptionsTable()
        {
            await AppShell.SendData(CONVERTS.StructuraToByte(AppShell.NotSecurityOptionsTable), 22, 0, 0, 0, 0);
        }

        /// <summary>
        /// Sends 16 with no payload; a status 1 reply on the algorithm page starts the reread.
        /// </summary>
        public async void AlgoritmsDelete()
        {
            await AppShell.SendData(null, 16, 0, 0, 0, 0);
        }

        public async void AlgoritmsAddPodSystemaYchetaTY(Structures.PodSystemaYchetaTY podSystemaYchetaTY)
        {
            // The subsystem is serialized as the payload of 15, and its reply is handled like the
            // reply to 16.
            await AppShell.SendData(CONVERTS.StructuraToByte(podSystemaYchetaTY), 15, 0, 0, 0, 0);
        }
    }
}
