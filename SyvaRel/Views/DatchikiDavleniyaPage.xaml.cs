using SyvaRel.ViewModels;
using System.Globalization;

namespace SyvaRel.Views
{
    public partial class DatchikiDavleniyaPage : ContentPage
    {
        public DatchikiDavleniyaPage()
        {
            InitializeComponent();

            AppShell.datchikiDavleniyaPage = this;
            ShowPeremens();
        }

        /// <summary>
        /// One row per channel in use, from AppShell.LoadTable. The rows are new models each time,
        /// so the values just loaded are their originals. Runs on the main thread because
        /// DataManager calls it while handling a reply.
        /// </summary>
        public void ShowPeremens()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var peremens = new List<DatchikiDavleniyaModel>();
                for (int chenal = 0; chenal < AppShell.LoadTable.CountUsedNumberChenal; chenal++)
                {
                    peremens.Add(GetPeremen(chenal));
                }
                PeremensListView.ItemsSource = peremens;
            });
        }

        private unsafe DatchikiDavleniyaModel GetPeremen(int chenal)
        {
            Structures.LoadTable loadTable = AppShell.LoadTable;
            // The item list comes before the index checked against it. Modes: 0 measured by the
            // sensor, 1 set by hand, 2 not used.
            var peremen = new DatchikiDavleniyaModel
            {
                PeremenText = "Переменная P" + (chenal + 1),
                Switch_davlenie_Items = new List<string> { "Измеряется", "Задан вручную", "Не используется" },
            };
            peremen.Switch_davlenie = loadTable.switch_davlenie[chenal];
            peremen.Davlenie_P_max = loadTable.davlenie_P_max[chenal].ToString();
            peremen.Davlenie_Io = loadTable.davlenie_Io[chenal].ToString();
            peremen.Davlenie_Imax = loadTable.davlenie_Imax[chenal].ToString();
            peremen.Davlenie_value = loadTable.davlenie_value[chenal].ToString();
            peremen.Davlenie_value_ON_NS = loadTable.davlenie_value_ON_NS[chenal].ToString();
            peremen.SaveButton = new Command(() => SavePeremen(peremen, chenal));
            return peremen;
        }

        /// <summary>
        /// Writes the row into its channel of AppShell.LoadTable and sends the table (command 14);
        /// after the reply DataManager reloads the tables and calls ShowPeremens.
        /// </summary>
        private unsafe void SavePeremen(DatchikiDavleniyaModel peremen, int chenal)
        {
            Structures.LoadTable loadTable = AppShell.LoadTable;
            loadTable.switch_davlenie[chenal] = (byte)peremen.Switch_davlenie;
            loadTable.davlenie_P_max[chenal] = ToFloat(peremen.Davlenie_P_max);
            loadTable.davlenie_Io[chenal] = ToFloat(peremen.Davlenie_Io);
            loadTable.davlenie_Imax[chenal] = ToFloat(peremen.Davlenie_Imax);
            loadTable.davlenie_value[chenal] = ToFloat(peremen.Davlenie_value);
            loadTable.davlenie_value_ON_NS[chenal] = ToFloat(peremen.Davlenie_value_ON_NS);
            AppShell.LoadTable = loadTable;

            AppShell.openConnectionContent(this, "Запись настроек ...");
            AppShell.dataManager.SaveLoadTableWithConfigString();
        }

        /// <summary>
        /// Reads a value the model accepted; it may hold a comma or a dot.
        /// </summary>
        private static float ToFloat(string value) => float.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture);
    }
}
