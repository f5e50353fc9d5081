/*
 * Shows and edits the cold-water / make-up temperature, pressure and flow settings held in
 * AppShell.LoadTable. ShowColdWaterOptions builds the lists of selectable variables from the
 * metering subsystems and sets each mode picker from the stored mode codes: 1 means variable, 2
 * means manual, anything else means not used. Each mode picker's PropertyChanged handler then
 * fills its variable picker and value entries. SaveButton_Clicked validates and writes
 * temperature, then pressure, then flow, stopping at the first failure, and sends the table to the
 * device only if all three pass.
 */
using SyvaRel.Views;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace SyvaRel.Views
{
    public partial class ParamColdWaterPage : ContentPage
    {
        /// <summary>
        /// Entries of the form "= tN", one per qualifying subsystem, rebuilt on each
        /// ShowColdWaterOptions call.
        /// </summary>
        List<string> TemperatureListOfPeremens = new List<string>();
        List<string> DavlenieListOfPeremens = new List<string>();
        List<string> RasxodListOfPeremens = new List<string>();
        /// <summary>
        /// CONVERTS is not referred to by any code on this page.
        /// </summary>
        Converts CONVERTS = new Converts();

        public ParamColdWaterPage()
        {
            InitializeComponent();

            Title = "Параметры хол. воды/подпитки";

            // Stores this instance in a static field of AppShell, where code outside the page can
            // reach it.
            AppShell.paramColdWaterPage = this;

            // The handlers are attached before the first fill, so the queued ShowColdWaterOptions
            // work also sets up the variable pickers and entries that depend on each mode picker.
            this.switch_RasxodColdWater_Picker.PropertyChanged += switch_RasxodColdWater_Picker_PropertyChanged;
            this.switch_DavlenieColdWater_Picker.PropertyChanged += switch_DavlenieColdWater_Picker_PropertyChanged;
            this.switch_TemperaturaColdWater_Picker.PropertyChanged += switch_TemperaturaColdWater_Picker_PropertyChanged;
            
            ShowColdWaterOptions();
        }

        /// <summary>
        /// Can be called from any thread; all control updates are queued to the main thread, so the
        /// pickers change after this call returns, not during it.
        /// </summary>
        public unsafe void ShowColdWaterOptions()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var loadTable = AppShell.LoadTable; // Копируем структуру для работы

                // Обработка температуры
                TemperatureListOfPeremens.Clear();
                for (int i = 0; i < loadTable.CountPodSystemsYchetaTY; i++)
                {
                    var podSystemaYchetaTY = AppShell.PodSystemaYchetaTY[i];
                    // Only subsystems whose first channel count is exactly 1 yield an entry. The
                    // channel number is zero-based and shown one-based, so
                    // FirstUsedNumberChenal[0] = 0 gives "= t1".
                    if (podSystemaYchetaTY.CountChenals[0] == 1)
                    {
                        TemperatureListOfPeremens.Add("= t" + (podSystemaYchetaTY.FirstUsedNumberChenal[0] + 1));
                    }
                }

                // Mode 1 always offers both choices and selects the variable. Mode 2 selects
                // manual and offers the variable only if at least one exists. Any other value
                // shows a single disabled "not used" item.
                switch (loadTable.switch_TemperaturaColdWater)
                {
                    case 1:
                        switch_TemperaturaColdWater_Picker.ItemsSource = new List<string> { "Исп. переменная", "Задан вручную" };
                        switch_TemperaturaColdWater_Picker.SelectedIndex = 0;
                        switch_TemperaturaColdWater_Picker.IsEnabled = true;
                        break;
                    case 2:
                        // With no temperature variables, manual is the only possible choice, so
                        // the picker is locked on it.
                        if (TemperatureListOfPeremens.Count == 0)
                        {
                            switch_TemperaturaColdWater_Picker.ItemsSource = new List<string> { "Задан вручную" };
                            switch_TemperaturaColdWater_Picker.SelectedIndex = 0;
                            switch_TemperaturaColdWater_Picker.IsEnabled = false;
                        }
                        else
                        {
                            switch_TemperaturaColdWater_Picker.ItemsSource = new List<string> { "Исп. переменная", "Задан вручную" };
                            switch_TemperaturaColdWater_Picker.SelectedIndex = 1;
                            switch_TemperaturaColdWater_Picker.IsEnabled = true;
                        }
                        break;
                    default:
                        switch_TemperaturaColdWater_Picker.ItemsSource = new List<string> { "Не используется" };
                        switch_TemperaturaColdWater_Picker.SelectedIndex = 0;
                        switch_TemperaturaColdWater_Picker.IsEnabled = false;
                        break;
                }

                // Обработка давления
                DavlenieListOfPeremens.Clear();
                for (int i = 0; i < loadTable.CountPodSystemsYchetaTY; i++)
                {
                    var podSystemaYchetaTY = AppShell.PodSystemaYchetaTY[i];
                    // The same condition and channel number as the temperature loop, so the
                    // pressure list has the same length and numbers, for example "= P1" beside "=
                    // t1".
                    if (podSystemaYchetaTY.CountChenals[0] == 1)
                    {
                        DavlenieListOfPeremens.Add("= P" + (podSystemaYchetaTY.FirstUsedNumberChenal[0] + 1));
                    }
                }

                switch (loadTable.switch_DavlenieColdWater)
                {
                    case 1:
                        switch_DavlenieColdWater_Picker.ItemsSource = new List<string> { "Исп. переменная", "Задан вручную" };
                        switch_DavlenieColdWater_Picker.SelectedIndex = 0;
                        switch_DavlenieColdWater_Picker.IsEnabled = true;
                        break;
                    case 2:
                        // As for temperature: with no pressure variables the picker is locked on
                        // manual.
                        if (DavlenieListOfPeremens.Count == 0)
                        {
                            switch_DavlenieColdWater_Picker.ItemsSource = new List<string> { "Задан вручную" };
                            switch_DavlenieColdWater_Picker.SelectedIndex = 0;
                            switch_DavlenieColdWater_Picker.IsEnabled = false;
                        }
                        else
                        {
                            switch_DavlenieColdWater_Picker.ItemsSource = new List<string> { "Исп. переменная", "Задан вручную" };
                            switch_DavlenieColdWater_Picker.SelectedIndex = 1;
                            switch_DavlenieColdWater_Picker.IsEnabled = true;
                        }
                        break;
                    default:
                        switch_DavlenieColdWater_Picker.ItemsSource = new List<string> { "Не используется" };
                        switch_DavlenieColdWater_Picker.SelectedIndex = 0;
                        switch_DavlenieColdWater_Picker.IsEnabled = false;
                        break;
                }

                // Обработка расхода
                RasxodListOfPeremens.Clear();
                // The flow variable is the next channel after those counted as used, limited to 8.
                // For example, CountUsedNumberChenal = 3 gives "= V4", while a count of 8 gives 9,
                // which is over the limit, so only "not used" is offered.
                if (loadTable.CountUsedNumberChenal + 1 <= 8)
                {
                    RasxodListOfPeremens.Add("= V" + (loadTable.CountUsedNumberChenal + 1));
                    switch_RasxodColdWater_Picker.ItemsSource = new List<string> { "Не используется", "Исп. переменная" };
                }
                else
                {
                    RasxodListOfPeremens.Add("---");
                    switch_RasxodColdWater_Picker.ItemsSource = new List<string> { "Не используется" };
                }
                // The flow picker is chosen by item text, not by index. Mode 1 selects the
                // variable; every other mode selects "not used".
                switch_RasxodColdWater_Picker.SelectedItem = loadTable.switch_RasxodColdWater == 1 ? "Исп. переменная" : "Не используется";
            });
        }

        /// <summary>
        /// Runs on every property change of the mode picker, not only on selection, so it can run
        /// several times during one reload. Each run rebuilds the dependent controls from the
        /// current SelectedItem, so the last run decides the result.
        /// </summary>
        private void switch_TemperaturaColdWater_Picker_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var loadTable = AppShell.LoadTable;

            // Обработка изменения выбора температуры
            if (switch_TemperaturaColdWater_Picker.SelectedItem is string selectedTemperature)
            {
                switch (selectedTemperature)
                {
                    case "Не используется":
                        // With the mode unused, the variable picker and both seasonal entries are
                        // cleared to "---" and locked.
                        Peremen_TemperaturaColdWater_Picker.ItemsSource = new List<string> { "---" };
                        Peremen_TemperaturaColdWater_Picker.SelectedIndex = 0;
                        Peremen_TemperaturaColdWater_Picker.IsEnabled = false;
                        tx_summer_Entry.Text = "---";
                        tx_summer_Entry.IsEnabled = false;
                        this.tx_winter_Entry.Text = "---";
                        this.tx_winter_Entry.IsEnabled = false;
                        break;
                    case "Исп. переменная":
                        // A copy of the page's list, which ShowColdWaterOptions clears and refills in
                        // place, so the picker takes the items of each reload.
                        Peremen_TemperaturaColdWater_Picker.ItemsSource = TemperatureListOfPeremens.ToList();
                        // The stored zero-based channel is shown one-based, so
                        // NumChenal_TemperaturaColdWater = 2 selects "= t3".
                        Peremen_TemperaturaColdWater_Picker.SelectedItem = "= t" + (loadTable.NumChenal_TemperaturaColdWater + 1); // Устанавливаем выбранный элемент
                        Peremen_TemperaturaColdWater_Picker.IsEnabled = true;
                        tx_summer_Entry.Text = "---";
                        tx_summer_Entry.IsEnabled = false;
                        this.tx_winter_Entry.Text = "---";
                        this.tx_winter_Entry.IsEnabled = false;
                        break;
                    case "Задан вручную":
                        Peremen_TemperaturaColdWater_Picker.ItemsSource = new List<string> { "---" };
                        Peremen_TemperaturaColdWater_Picker.SelectedIndex = 0;
                        Peremen_TemperaturaColdWater_Picker.IsEnabled = false;
                        // In manual mode the summer and winter entries show the stored values and
                        // become editable. The other two modes fill them with "---".
                        tx_summer_Entry.Text = loadTable.tx_summer.ToString() ?? "";
                        tx_summer_Entry.IsEnabled = true;
                        this.tx_winter_Entry.Text = loadTable.tx_winter.ToString() ?? "";
                        this.tx_winter_Entry.IsEnabled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Runs on every property change of the pressure mode picker, as the temperature handler
        /// does. Each run rebuilds from the current selection.
        /// </summary>
        private void switch_DavlenieColdWater_Picker_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var loadTable = AppShell.LoadTable;

            // Обработка изменения выбора давления
            if (switch_DavlenieColdWater_Picker.SelectedItem is string selectedDavlenie)
            {
                switch (selectedDavlenie)
                {
                    case "Не используется":
                        Peremen_DavlenieColdWater_Picker.ItemsSource = new List<string> { "---" };
                        Peremen_DavlenieColdWater_Picker.SelectedIndex = 0;
                        Peremen_DavlenieColdWater_Picker.IsEnabled = false;
                        Px_summer_Entry.Text = "---";
                        Px_summer_Entry.IsEnabled = false;
                        Px_winter_Entry.Text = "---";
                        Px_winter_Entry.IsEnabled = false;
                        break;
                    case "Исп. переменная":
                        Peremen_DavlenieColdWater_Picker.ItemsSource = DavlenieListOfPeremens.ToList();
                        // Zero-based channel shown one-based: NumChenal_DavlenieColdWater = 0
                        // selects "= P1".
                        Peremen_DavlenieColdWater_Picker.SelectedItem = "= P" + (loadTable.NumChenal_DavlenieColdWater + 1); // Устанавливаем выбранный элемент
                        Peremen_DavlenieColdWater_Picker.IsEnabled = true;
                        Px_summer_Entry.Text = "---";
                        Px_summer_Entry.IsEnabled = false;
                        Px_winter_Entry.Text = "---";
                        Px_winter_Entry.IsEnabled = false;
                        break;
                    case "Задан вручную":
                        Peremen_DavlenieColdWater_Picker.ItemsSource = new List<string> { "---" };
                        Peremen_DavlenieColdWater_Picker.SelectedIndex = 0;
                        Peremen_DavlenieColdWater_Picker.IsEnabled = false;
                        // Manual pressure shows the stored summer and winter values for editing.
                        Px_summer_Entry.Text = loadTable.Px_summer.ToString() ?? "";
                        Px_summer_Entry.IsEnabled = true;
                        Px_winter_Entry.Text = loadTable.Px_winter.ToString() ?? "";
                        Px_winter_Entry.IsEnabled = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Flow has only the two modes "not used" and variable, so no value entries are involved.
        /// </summary>
        private void switch_RasxodColdWater_Picker_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var loadTable = AppShell.LoadTable;
            // Обработка изменения выбора расхода
            if (switch_RasxodColdWater_Picker.SelectedItem is string selectedRasxod)
            {
                switch (selectedRasxod)
                {
                    case "Не используется":
                        Peremen_RasxodColdWater_Picker.ItemsSource = new List<string> { "---" };
                        Peremen_RasxodColdWater_Picker.SelectedIndex = 0;
                        Peremen_RasxodColdWater_Picker.IsEnabled = false;
                        break;
                    case "Исп. переменная":
                        // A copy, so later Clear/Add calls on RasxodListOfPeremens do not change
                        // the picker's current items.
                        Peremen_RasxodColdWater_Picker.ItemsSource = RasxodListOfPeremens.ToList();
                        // Zero-based channel shown one-based, e.g. NumChenal_RasxodColdWater = 3
                        // selects "= V4".
                        Peremen_RasxodColdWater_Picker.SelectedItem = "= V" + (loadTable.NumChenal_RasxodColdWater + 1);
                        Peremen_RasxodColdWater_Picker.IsEnabled = true;
                        break;
                }
            }
        }
        /// <summary>
        /// Returns false after showing an alert and true otherwise. Every early return happens
        /// before any field of loadTable is set.
        /// </summary>
        private async Task<bool> SaveRasxodColdOptions()
        {
            var loadTable = AppShell.LoadTable; // Копируем структуру для работы

            // Расход холодной воды/подпитки
            if (switch_RasxodColdWater_Picker.SelectedItem is string selectedRasxod)
            {
                switch (selectedRasxod)
                {
                    case "Не используется":
                        loadTable.switch_RasxodColdWater = 0;
                        break;
                    case "Исп. переменная":
                        string selectedValue = (string)Peremen_RasxodColdWater_Picker.SelectedItem;
                        // SelectedIndex -1 means no item is selected, so the user is asked to
                        // choose one before anything is stored.
                        if (Peremen_RasxodColdWater_Picker.SelectedIndex == -1)
                        {
                            await Shell.Current.DisplayAlert("Ошибка", $"Выберите переменную расхода.", "OK");
                            return false;
                        }
                        // Reads the last character of the item and makes it zero-based. For
                        // example, "= V4" gives 4, then 3, which is stored as a byte.
                        loadTable.NumChenal_RasxodColdWater = (byte)(Convert.ToInt32(selectedValue.Substring(selectedValue.Length - 1, 1)) - 1);
                        loadTable.switch_RasxodColdWater = 1;
                        break;
                }
            }

            // Written back on every true return, even when the mode matched no case.
            AppShell.LoadTable = loadTable; // Передаем изменённую структуру в глобальную переменную
            return true;
        }
        /// <summary>
        /// Manual mode stores both seasonal values and sets code 2. Variable mode stores the
        /// channel and sets code 1. A selection of "Не используется" matches no case, so the stored
        /// pressure mode is left as it was.
        /// </summary>
        private async Task<bool> SaveDavlenieColdOptions()
        {
            var loadTable = AppShell.LoadTable; // Копируем структуру для работы

            // Давление холодной воды/подпитки
            if (switch_DavlenieColdWater_Picker.SelectedItem is string selectedDavlenie)
            {
                switch (selectedDavlenie)
                {
                    case "Задан вручную":
                        // Commas are turned into dots and the text read in the invariant culture, so
                        // both "0.3" and "0,3" read as 0.3. Text such as "---" fails and shows the
                        // range alert.
                        if (double.TryParse(Px_summer_Entry.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var Px_summer))
                        { // Преобразуем построчный вывод варианта числа в число для перевода в байты структуры
                            // Both bounds are inclusive: 0 and 1.6 pass, 1.61 fails.
                            if (Px_summer < 0 || Px_summer > 1.6)
                            {
                                await Shell.Current.DisplayAlert("Ошибка", $"Введите значение давления от 0 до 1,6 МПа.", "OK");
                                return false;
                            }
                        }
                        else
                        {
                            await Shell.Current.DisplayAlert("Ошибка", $"Введите значение давления от 0 до 1,6 МПа.", "OK");
                            return false;
                        }
                        // The winter value goes through the same parsing and the same 0 to 1.6
                        // check as the summer value.
                        if (double.TryParse(Px_winter_Entry.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var Px_winter))
                        {
                            if (Px_winter < 0 || Px_winter > 1.6)
                            {
                                await Shell.Current.DisplayAlert("Ошибка", $"Введите значение давления от 0 до 1,6 МПа.", "OK");
                                return false;
                            }
                        }
                        else
                        {
                            await Shell.Current.DisplayAlert("Ошибка", $"Введите значение давления от 0 до 1,6 МПа.", "OK");
                            return false;
                        }
                        // Assigned only after both values pass, so a bad winter value leaves the
                        // summer field untouched as well. The values are narrowed from double to
                        // float.
                        loadTable.Px_summer = (float)Px_summer;
                        loadTable.Px_winter = (float)Px_winter;
                        loadTable.switch_DavlenieColdWater = 2;
                        break;
                    case "Исп. переменная":
                        string selectedValue = (string)Peremen_DavlenieColdWater_Picker.SelectedItem;
                        if (Peremen_DavlenieColdWater_Picker.SelectedIndex == -1)
                        {
                            await Shell.Current.DisplayAlert("Ошибка", $"Выберите переменную давления.", "OK");
                            return false;
                        }
                        // Same last-character rule as for flow: "= P2" is stored as channel 1.
                        loadTable.NumChenal_DavlenieColdWater = (byte)(Convert.ToInt32(selectedValue.Substring(selectedValue.Length - 1, 1)) - 1);
                        loadTable.switch_DavlenieColdWater = 1;
                        break;
                }
            }

            AppShell.LoadTable = loadTable; // Передаем изменённую структуру в глобальную переменную
            return true;
        }
        /// <summary>
        /// Follows the same pattern as the pressure save, with a range of 0 to 180 inclusive for
        /// both seasonal temperatures.
        /// </summary>
        private async Task<bool> SaveTemperaturaColdOptions()
        {
            var loadTable = AppShell.LoadTable; // Копируем структуру для работы

            // Температура холодной воды/подпитки
            if (switch_TemperaturaColdWater_Picker.SelectedItem is string selectedTemperature)
            {
                switch (selectedTemperature)
                {
                    case "Задан вручную":
                        // Commas become dots before parsing in the invariant culture, so "12,5"
                        // and "12.5" both give 12.5. A "---" left in the entry fails to parse and
                        // shows the range alert.
                        if (double.TryParse(tx_summer_Entry.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var tx_summer))
                        {
                            if (tx_summer < 0 || tx_summer > 180)
                            {
                                await Shell.Current.DisplayAlert("Ошибка", $"Введите значение температуры от 0 до 180 град.", "OK");
                                return false;
                            }
                        }
                        else
                        {
                            await Shell.Current.DisplayAlert("Ошибка", $"Введите значение температуры от 0 до 180 град.", "OK");
                            return false;
                        }

                        if (double.TryParse(tx_winter_Entry.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var tx_winter))
                        { // Преобразуем построчный вывод варианта числа в число для перевода в байты структуры
                            if (tx_winter < 0 || tx_winter > 180)
                            {
                                await Shell.Current.DisplayAlert("Ошибка", $"Введите значение температуры от 0 до 180 град.", "OK");
                                return false;
                            }
                        }
                        else
                        {
                            await Shell.Current.DisplayAlert("Ошибка", $"Введите значение температуры от 0 до 180 град.", "OK");
                            return false;
                        }

                        // Stored only once both values pass, then mode code 2 is set.
                        loadTable.tx_summer = (float)tx_summer;
                        loadTable.tx_winter = (float)tx_winter;
                        loadTable.switch_TemperaturaColdWater = 2;
                        break;

                    case "Исп. переменная":
                        string selectedValue = (string)Peremen_TemperaturaColdWater_Picker.SelectedItem;
                        if (Peremen_TemperaturaColdWater_Picker.SelectedIndex == -1)
                        {
                            await Shell.Current.DisplayAlert("Ошибка", $"Выберите переменную температуры", "OK");
                            return false;
                        }
                        // Last-character rule: "= t3" is stored as channel 2.
                        loadTable.NumChenal_TemperaturaColdWater = (byte)(Convert.ToInt32(selectedValue.Substring(selectedValue.Length - 1, 1)) - 1);
                        loadTable.switch_TemperaturaColdWater = 1;
                        break;
                }
            }
            
            AppShell.LoadTable = loadTable; // Передаем изменённую структуру в глобальную переменную
            return true;
        }

        /// <summary>
        /// Each section writes AppShell.LoadTable on success, so a failure in pressure or flow
        /// leaves the earlier sections already updated in the shared table, though nothing has been
        /// sent to the device yet.
        /// </summary>
        private async void SaveButton_Clicked(object sender, EventArgs e)
        {
            // Целевая структура LoadTable еще не сохранена
            bool dataPreparationOk = await SaveTemperaturaColdOptions(); // Проверяем параметры в окне, копируем значения в глобальную структуру LoadTable, меняем состояние свитча в LoadTable
            if(dataPreparationOk) {
                dataPreparationOk = await SaveDavlenieColdOptions();
            }
            if (dataPreparationOk)
            {
                dataPreparationOk = await SaveRasxodColdOptions();
            }


            if (dataPreparationOk)
            {
                // Shown before the write, which runs only when all three sections returned true.
                AppShell.openConnectionContent(this, "Запись настроек ...");
                AppShell.dataManager.SaveLoadTableWithConfigString(); // Запись целевой структуры в устройство
            }
        }

        private void UpdateButton_Clicked(object sender, EventArgs e)
        {
            // Hands the reload to the data manager. This page is not repopulated directly here.
            AppShell.dataManager.UpdateLoadTable();
        }
    }
}
