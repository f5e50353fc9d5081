/*
 * Hosts the device session after a launcher builds it with delegates for sending packets, dropping
 * the link and driving a connection progress dialog. The constructor stores those delegates, the
 * instance itself and the session data in static fields, so pages and DataManager can reach them
 * without a reference to the shell. CreateForm makes the shell the visible page and starts
 * DataManager's requests. Replies come back through ReceiveData into DataManager, and the
 * ProgressBar methods report loading progress until the dialog closes at 100 percent.
 */
using SyvaRel.Views;
using CommunityToolkit.Maui.Views;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using static SyvaRel.AppShell;
using Size = Microsoft.Maui.Graphics.Size;

namespace SyvaRel
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Becomes the shell's BindingContext in the constructor; its VersionProgram is filled from
        /// the assembly version.
        /// </summary>
        public SyvaRel.ViewModels.AppShellViewModel appShellViewModel = new SyvaRel.ViewModels.AppShellViewModel();
        /// <summary>
        /// Set by the constructor, so it always refers to the most recently constructed shell.
        /// </summary>
        public static AppShell appShell;
        public delegate void CloseConnect();
        public static CloseConnect closeConnect;
        public static DataManager dataManager;
        /// <summary>
        /// Outgoing packet: a payload, a 16-bit command code and four option bytes, with an int
        /// result produced asynchronously by the launcher.
        /// </summary>
        public delegate Task<int> DataEventHandler(byte[] DataSend, ushort Command, byte Option1, byte Option2, byte Option3, byte Option4);
        public static DataEventHandler SendData;

        public static InfoPage infoPage;
        public static TekyshiePage tekyshiePage;
        public static NacoplenPage nacoplenPage;
        public static ArxivPageShow arxivPageShow;
        public static ArxivPageLoad arxivPageLoad;
        public static AlgoritmsPage algoritmsPage;
        public static GrafikArxivPage grafikArxivPage;
        public static ParamColdWaterPage paramColdWaterPage;
        public static AddNewPodsystemPage addNewPodsystemPage;
        public static GSMPage gsmPage;
        public static WIFIPage wifiPage;
        public static ServicePage servicePage;
        public static OptionsPage optionsPage;
        public static DatchikiTemperaturePage datchikiTemperaturePage;
        public static DatchikiDavleniyaPage datchikiDavleniyaPage;
        public static DatchikiRasxodaPage datchikiRasxodaPage;

        public static PokazaniyaFunctions pokazaniyaFunctions;
        /// <summary>
        /// Step size and running total for the progress dialog; both are reset only by
        /// ProgressBarClearAndSetDivides.
        /// </summary>
        private static double ProgressBarStepPercent, ProgressBarPercentTotal;

        public delegate void SetMessageInConnectionContent(string Message);
        public static SetMessageInConnectionContent setMessageInConnectionContent;
        public delegate void SetProgressInConnectionContent(double Progress);
        public static SetProgressInConnectionContent setProgressInConnectionContent;
        public delegate void SetButtonTextInConnectionContent(string Message);
        public static SetButtonTextInConnectionContent setButtonTextInConnectionContent;
        public delegate void CloseConnectionContent(int Delay);
        public static CloseConnectionContent closeConnectionContent;
        public delegate CancellationTokenSource OpenConnectionContent(Page contentPage, string Message);
        public static OpenConnectionContent openConnectionContent;

        public static byte AlgoritmsCountLoadedSystemTY;
        public static byte[] ConfigurationVaribleString;
        /// <summary>
        /// Static holders for tables read from the device, shared by every page; only
        /// PodSystemaYchetaTY is allocated by the constructor.
        /// </summary>
        public static SyvaRel.Structures.IdentificationTable IdentificationTable;
        public static SyvaRel.Structures.measuringConfigTable MeasuringConfigTable;
        public static SyvaRel.Structures.interfaceConfigTable InterfaceConfigTable;
        public static SyvaRel.Structures.LoadTable LoadTable;
        public static SyvaRel.Structures.NotSecurityOptionsTable NotSecurityOptionsTable;
        public static SyvaRel.Structures.PodSystemaYchetaTY[] PodSystemaYchetaTY;
        public static SyvaRel.Structures.StatusTable StatusTable;
        public static SyvaRel.Structures.PokazaniyaTable TekyshieTable;
        public static SyvaRel.Structures.SummarnueTable SummarnueTable;
        public static SyvaRel.Structures.PokazaniyaTable ReadArxivPokazaniyaTable;
        public static SyvaRel.Structures.SummarnueTable ReadArxivSummarnueTable;
        public static SyvaRel.Structures.GSMStatus GSMStatus;
        public static SyvaRel.Structures.WIFIStatus WIFIStatus;
        public static string ApplicationPath;
        public static string DirectoryDownloadsPath;

        public AppShell(DataEventHandler SendData_in, byte[] IdentificationTable_bytes, CloseConnect closeConnect_in, 
            string ApplicationPath_in, string DirectoryDownloadsPath_in,
            SetMessageInConnectionContent setMessageInConnectionContent_in, SetProgressInConnectionContent setProgressInConnectionContent_in, SetButtonTextInConnectionContent setButtonTextInConnectionContent_in,
            CloseConnectionContent closeConnectionContent_in, OpenConnectionContent openConnectionContent_in)
        {
            // Set before InitializeComponent so the bindings created from XAML resolve against the
            // view model from the start.
            BindingContext = appShellViewModel;

            ApplicationPath = ApplicationPath_in;
            DirectoryDownloadsPath = DirectoryDownloadsPath_in;
            // Publishing the instance statically means a second AppShell would replace the first
            // for every static caller.
            AppShell.appShell = this;
            SendData = SendData_in;
            closeConnect = closeConnect_in;
            setMessageInConnectionContent = setMessageInConnectionContent_in;
            setProgressInConnectionContent = setProgressInConnectionContent_in;
            setButtonTextInConnectionContent = setButtonTextInConnectionContent_in;
            closeConnectionContent = closeConnectionContent_in;
            openConnectionContent = openConnectionContent_in;
            InitializeComponent();

            // Registering these names lets GoToAsync push the pages by their type names.
            Routing.RegisterRoute(nameof(InfoPage), typeof(InfoPage));
            Routing.RegisterRoute(nameof(AlgoritmsPage), typeof(AlgoritmsPage));
            Routing.RegisterRoute(nameof(GrafikArxivPage), typeof(GrafikArxivPage));
            Routing.RegisterRoute(nameof(ArxivPageLoad), typeof(ArxivPageLoad));
            Routing.RegisterRoute(nameof(ArxivPageShow), typeof(ArxivPageShow));
            Routing.RegisterRoute(nameof(ParamColdWaterPage), typeof(ParamColdWaterPage));
            FlyoutHeader = BuildHeader();
            ItemTemplate = new DataTemplate(BuildFlyoutItem);
            FlyoutFooterTemplate = CreateTimeBarTemplate();
            // Lets VersionTracking record the running version for later queries.
            VersionTracking.Track();
            Assembly assembly = Assembly.GetAssembly(typeof(AppShell));
            Version? version = assembly.GetName().Version;
            appShellViewModel.VersionProgram = "v" + version?.ToString(3);

            // Eight subsystem slots, allocated but not filled here.
            PodSystemaYchetaTY = new Structures.PodSystemaYchetaTY[8];
            pokazaniyaFunctions = new PokazaniyaFunctions();
            // Created last, after the delegates and tables it may use are in place; CreateForm
            // starts it.
            dataManager = new DataManager();
        }
        /// <summary>
        /// Resets the progress counter and sets the step added per increment. stepPercent is a percent
        /// per step, so for 20 loading steps pass 5.0 to reach 100 after the twentieth increment.
        /// </summary>
        public static void ProgressBarClearAndSetDivides(double stepPercent)        // ManagerSave
        {
            ProgressBarStepPercent = stepPercent;
            ProgressBarPercentTotal = 0;
        }
        public static void ProgressBarIncrement()                                   // ManagerSave
        {
            // Once the running total reaches 100 further increments are ignored, so the completion
            // branch in ProgressBarShowPercent is not re-entered by extra steps.
            if (ProgressBarPercentTotal >= 100)
            {
                return;
            }
            ProgressBarPercentTotal += ProgressBarStepPercent;
            // The cast truncates. With step 33.3 the totals 33.3, 66.6 and 99.9 show 33, 66 and
            // 99, and none of them counts as complete. The fourth step gives 133.2, which
            // ProgressBarShowPercent clamps to 100.
            ProgressBarShowPercent((int)ProgressBarPercentTotal);
        }
        public static void ProgressBarShowPercent(int Percent)                      // ManagerSave
        {
            // Clamped so overshooting steps still reach the exact 100 that triggers completion
            // below.
            if (Percent > 100)
            {
                Percent = 100;
            }

            setMessageInConnectionContent("Загрузка данных " + Percent.ToString() + "%");
            setProgressInConnectionContent(Percent);
            // Only exactly 100 completes: the message and button change, and 1000 is passed as the
            // delay before the dialog closes.
            if (Percent == 100) {
                setMessageInConnectionContent("Данные загружены");
                setButtonTextInConnectionContent("OK");
                closeConnectionContent(1000);
            }
        }

        /// <summary>
        /// Only the page switch is posted to the main thread. StartGetData runs at once on the
        /// calling thread, so requests can start before the shell is on screen.
        /// </summary>
        public async void CreateForm()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage = this;
            });
            dataManager.StartGetData();
        }
        /// <summary>
        /// The caller returns before DataManager has finished handling the packet.
        /// </summary>
        public async void ReceiveData(ushort Command, byte Option1, byte Option2, byte Option3, byte Option4, byte[] DataReceive)
        {
            await dataManager.DataReceiveManager(Command, Option1, Option2, Option3, Option4, DataReceive);
        }
        /// <summary>
        /// The launcher calls this when the link to the device drops: the user is told and the
        /// launcher's login shell comes back.
        /// </summary>
        public void GetErrorConnect()
        {
            // Runs on the main thread because both the alert and closeConnect touch the UI. The
            // alert is not awaited, so closeConnect runs while it is still showing.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Shell.Current.DisplayAlert("Ошибка соединения", "Соединение прервано", "OK");
                closeConnect();
            });
        }
        private void CloseConnect_OnMenuItemClicked(object sender, EventArgs e)
        {
            closeConnect();
        }
        private void AppClose_OnMenuItemClicked(object sender, EventArgs e)
        {
            // Ends the process at once, without the normal application shutdown path.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Menu buttons are told apart by the exact text of their CommandParameter. Other senders,
        /// non-string parameters and unmatched texts are ignored.
        /// </summary>
        private void OnMenuItemClicked(object sender, EventArgs e)
        {
            if (sender is Button button)
            {
                if (button.CommandParameter is string commandParameter)
                {
                    if (commandParameter == "Отключиться от устройства")
                    {
                        CloseConnect_OnMenuItemClicked(sender, e);
                        return;
                    }
                    else if (commandParameter == "Закрыть приложение")
                    {
                        AppClose_OnMenuItemClicked(sender, e);
                        return;
                    }
                }
            }
        }
        public void UpdateDateTime(DateTime DT)
        {
            _ = Shell.Current.CurrentItem;
            // Assumes the current item holds a Span named "ShellTimeLabel"; the cast fails if the
            // element is of another type, and a missing name leaves the looked-up Span null.
            ((Span)CurrentItem.FindByName("ShellTimeLabel")).Text = DT.ToString();
        }
        
        void OnAboutTapped(System.Object sender, TappedEventArgs e)
        {
        }

        private async void SetTimeButton_Clicked(object sender, EventArgs e)
        {
            // The leading "//" makes the route absolute, so the current navigation stack is
            // replaced by the shell element routed as ServicePage.
            await Shell.Current.GoToAsync("//ServicePage");
        }

        private void AboutProgramButton_Clicked(object sender, EventArgs e)
        {
            // The popup task is not awaited, so the handler returns while the popup is still open.
            this.ShowPopupAsync(new AboutProgramPage());
        }
    }
}
