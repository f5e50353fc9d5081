using SyvaRel.ViewModels;
using System.Globalization;

namespace SyvaRel.Views
{
    public partial class DatchikiTemperaturePage : ContentPage
    {
        public DatchikiTemperaturePage()
        {
            InitializeComponent();

            AppShell.datchikiTemperaturePage = this;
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
                var peremens = new List<DatchikiTemperatureModel>();
                for (int chenal = 0; chenal < AppShell.LoadTable.CountUsedNumberChenal; chenal++)
                {
                    peremens.Add(GetPeremen(chenal));
                }
                PeremensListView.ItemsSource = peremens;
            });
        }

        private unsafe DatchikiTemperatureModel GetPeremen(int chenal)
        {
            Structures.LoadTable loadTable = AppShell.LoadTable;
            // PeremenText is set first because the limits' ranges depend on it, and each item list
            // before the index checked against it. Modes: 0 measured by the sensor, 1 set by hand,
            // 2 not used.
            var peremen = new DatchikiTemperatureModel
            {
                PeremenText = "Переменная t" + (chenal + 1),
                Switch_temperatura_Items = new List<string> { "Измеряется", "Задан вручную", "Не используется" },
                Type_datchikov_temperatur_Items = new List<string> { "Pt (α=0,00385)", "П (α=0,00391)" },
                Ro_datchikov_temperatur_Items = new List<string> { "100 Ом", "500 Ом", "1000 Ом" },
            };
            peremen.Switch_temperatura = loadTable.switch_temperatura[chenal];
            peremen.Type_datchikov_temperatur = loadTable.type_datchikov_temperatur[chenal];
            peremen.Ro_datchikov_temperatur = loadTable.ro_datchikov_temperatur[chenal];
            peremen.Temperatura_value = loadTable.temperatura_value[chenal].ToString();
            peremen.Temperatura_MinValue = loadTable.temperatura_MinValue[chenal].ToString();
            peremen.Temperatura_MaxValue = loadTable.temperatura_MaxValue[chenal].ToString();
            peremen.SaveButton = new Command(() => SavePeremen(peremen, chenal));
            return peremen;
        }

        /// <summary>
        /// Writes the row into its channel of AppShell.LoadTable and sends the table (command 14);
        /// after the reply DataManager reloads the tables and calls ShowPeremens.
        /// </summary>
        private unsafe void SavePeremen(DatchikiTemperatureModel peremen, int chenal)
        {
            Structures.LoadTable loadTable = AppShell.LoadTable;
            loadTable.switch_temperatura[chenal] = (byte)peremen.Switch_temperatura;
            loadTable.type_datchikov_temperatur[chenal] = (byte)peremen.Type_datchikov_temperatur;
            loadTable.ro_datchikov_temperatur[chenal] = (byte)peremen.Ro_datchikov_temperatur;
            loadTable.temperatura_value[chenal] = ToFloat(peremen.Temperatura_value);
            loadTable.temperatura_MinValue[chenal] = ToFloat(peremen.Temperatura_MinValue);
            loadTable.temperatura_MaxValue[chenal] = ToFloat(peremen.Temperatura_MaxValue);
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
