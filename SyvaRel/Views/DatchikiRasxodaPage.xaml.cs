using SyvaRel.ViewModels;
using System.Globalization;

namespace SyvaRel.Views
{
    public partial class DatchikiRasxodaPage : ContentPage
    {
        public DatchikiRasxodaPage()
        {
            InitializeComponent();

            AppShell.datchikiRasxodaPage = this;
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
                var peremens = new List<DatchikiRasxodaModel>();
                for (int chenal = 0; chenal < AppShell.LoadTable.CountUsedNumberChenal; chenal++)
                {
                    peremens.Add(GetPeremen(chenal));
                }
                PeremensListView.ItemsSource = peremens;
            });
        }

        private unsafe DatchikiRasxodaModel GetPeremen(int chenal)
        {
            Structures.LoadTable loadTable = AppShell.LoadTable;
            // The item list comes before the index checked against it. Modes: 0 measured by the
            // sensor, 1 not used.
            var peremen = new DatchikiRasxodaModel
            {
                PeremenText = "Переменная V" + (chenal + 1),
                Switch_volume_Items = new List<string> { "Измеряется", "Не используется" },
            };
            peremen.Switch_volume = loadTable.switch_volume[chenal];
            peremen.Rasxod_Bimpulsa = loadTable.rasxod_Bimpulsa[chenal].ToString();
            peremen.Rasxod_MinValue = loadTable.rasxod_MinValue[chenal].ToString();
            peremen.Rasxod_PerValue = loadTable.rasxod_PerValue[chenal].ToString();
            peremen.Rasxod_MaxValue = loadTable.rasxod_MaxValue[chenal].ToString();
            peremen.SaveButton = new Command(() => SavePeremen(peremen, chenal));
            return peremen;
        }

        /// <summary>
        /// Writes the row into its channel of AppShell.LoadTable and sends the table (command 14);
        /// after the reply DataManager reloads the tables and calls ShowPeremens.
        /// </summary>
        private unsafe void SavePeremen(DatchikiRasxodaModel peremen, int chenal)
        {
            Structures.LoadTable loadTable = AppShell.LoadTable;
            loadTable.switch_volume[chenal] = (byte)peremen.Switch_volume;
            loadTable.rasxod_Bimpulsa[chenal] = ToFloat(peremen.Rasxod_Bimpulsa);
            loadTable.rasxod_MinValue[chenal] = ToFloat(peremen.Rasxod_MinValue);
            loadTable.rasxod_PerValue[chenal] = ToFloat(peremen.Rasxod_PerValue);
            loadTable.rasxod_MaxValue[chenal] = ToFloat(peremen.Rasxod_MaxValue);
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
