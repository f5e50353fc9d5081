/*
 * Loads two settings tables held on AppShell into pickers and entries, and writes edited values
 * back before asking the data manager to send them. ShowOptions and ShowNotSecurityOptions copy
 * stored bytes into the controls. Some pickers, such as the GSM wait and schedule pickers and the
 * period picker, get their item lists from another picker's handler, so each Show method calls
 * that handler before applying dependent indexes. Saving runs SaveSecurityOptions first and
 * SaveNOTSecurityOptions second. Each copies its table, validates and converts control values, and
 * stores the table back on AppShell; the device write starts only if both return true.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SyvaRel.Views
{
    public partial class OptionsPage : ContentPage
    {
        /// <summary>
        /// One shared converter for moving text in and out of the fixed-size byte buffers of the
        /// options table; every buffer call passes its own maximum length.
        /// </summary>
        Converts CONVERTS = new Converts();
        public OptionsPage()
        {
            InitializeComponent();
            Title = "Настройки вычислителя";
            // Registers this instance on AppShell so other code can reach the page that is
            // currently shown.
            AppShell.optionsPage = this;
            // The Show methods call the dependent-picker handlers themselves, so they do not need
            // the subscriptions below.
            ShowOptions();
            ShowNotSecurityOptions();
            // After these subscriptions, each user change to the work mode, GSM or WiFi picker
            // rebuilds the pickers that depend on it.
            switch_WiFi_modul_Picker.SelectedIndexChanged += Switch_WiFi_modul_Picker_SelectedIndexChanged;
            switch_GSM_modul_Picker.SelectedIndexChanged += Switch_GSM_modul_Picker_SelectedIndexChanged;
            work_function_Picker.SelectedIndexChanged += Work_function_Picker_SelectedIndexChanged;
        }


        /// <summary>
        /// Отобразить значения на странице
        /// </summary>
        public void ShowOptions()
        {
            // Control changes are queued to the main thread, so this method can also be called
            // from a non-UI thread.
            MainThread.BeginInvokeOnMainThread(() => {
                var LoadTable = AppShell.LoadTable;
                // A stored index is applied only if the picker has that many items; an index
                // outside that range leaves the previous selection.
                if (LoadTable.work_function < work_function_Picker.Items.Count)
                {
                    work_function_Picker.SelectedIndex = LoadTable.work_function;
                }
                // Maps the stored period in seconds to a picker row, e.g. 120 → index 4 ("2 мин").
                // A value not in the list of seven leaves the selection as it was.
                switch (LoadTable.time_integrirov)
                {
                    case 5:
                        time_integrirov_Picker.SelectedIndex = 0;
                        break;
                    case 10:
                        time_integrirov_Picker.SelectedIndex = 1;
                        break;
                    case 30:
                        time_integrirov_Picker.SelectedIndex = 2;
                        break;
                    case 60:
                        time_integrirov_Picker.SelectedIndex = 3;
                        break;
                    case 120:
                        time_integrirov_Picker.SelectedIndex = 4;
                        break;
                    case 300:
                        time_integrirov_Picker.SelectedIndex = 5;
                        break;
                    case 600:
                        time_integrirov_Picker.SelectedIndex = 6;
                        break;
                }
                if (LoadTable.ActionsOnSwitchOffPitanie < ActionsOnSwitchOffPitanie_Picker.Items.Count)
                {
                    ActionsOnSwitchOffPitanie_Picker.SelectedIndex = LoadTable.ActionsOnSwitchOffPitanie;
                }

                try
                {
                    // The year is fixed at 2014 because the save methods store only day and month,
                    // with year 14. An impossible stored date, such as month 0 or 29 February,
                    // throws. The empty catch then skips both assignments, because the end date is
                    // set inside the same try.
                    StartHeatdate_Picker.Date = new DateTime(2014, LoadTable.StartHeatdate.Month, LoadTable.StartHeatdate.Day);
                    EndHeatdate_Picker.Date = new DateTime(2014, LoadTable.EndHeatdate.Month, LoadTable.EndHeatdate.Day);
                }
                catch { }
                // Called by hand with null arguments to rebuild the period picker for the loaded
                // mode. Mode 1 keeps the selection made above, because SetPickerItems restores it
                // by text. Modes 0 and 2 replace it with a single disabled item at index 0, which
                // SaveSecurityOptions stores as 5 seconds.
                Work_function_Picker_SelectedIndexChanged(null, null);
            });
        }
        
        /// <summary>
        /// Отобразить значения на странице
        /// </summary>
        public unsafe void ShowNotSecurityOptions()
        {
            // Unsafe because the table exposes fixed byte buffers that are read directly through
            // CONVERTS.
            MainThread.BeginInvokeOnMainThread(() => {
                var NotSecurityData = AppShell.NotSecurityOptionsTable;
                var configData = AppShell.InterfaceConfigTable;

                // The lengths 28, 6 and 12 are the buffer sizes; the save method uses the same
                // lengths.
                INF_IP_Entry.Text = CONVERTS.GetStringFromFixedBytes(NotSecurityData.INF_IP, 28);
                INF_port_Entry.Text = CONVERTS.GetStringFromFixedBytes(NotSecurityData.INF_port, 6);
                INF_Login_Entry.Text = CONVERTS.GetStringFromFixedBytes(NotSecurityData.INF_Login, 12);
                // Passwords are never shown; the save method treats this exact mask as "unchanged"
                // and keeps the stored password.
                INF_Password_Entry.Text = "**********";
                if (NotSecurityData.switch_GSM_modul < switch_GSM_modul_Picker.Items.Count)
                {
                    switch_GSM_modul_Picker.SelectedIndex = NotSecurityData.switch_GSM_modul;
                }
                // Rebuilds the GSM wait and schedule pickers for the selected mode before their
                // stored indexes are applied. If GSM is off, each picker holds only "---", so
                // Items.Count is 1 and any stored index above 0 is skipped.
                Switch_GSM_modul_Picker_SelectedIndexChanged(null, null);
                // The stored value is the row index of the wait picker as rebuilt above: 0 = off,
                // 1 = on.
                if (NotSecurityData.GSM_wait < GSM_wait_Picker.Items.Count)
                {
                    GSM_wait_Picker.SelectedIndex = NotSecurityData.GSM_wait;
                }
                if (NotSecurityData.GSM_timeconnect < GSM_timeconnect_Picker.Items.Count)
                {
                    GSM_timeconnect_Picker.SelectedIndex = NotSecurityData.GSM_timeconnect;
                }

                if (NotSecurityData.switch_WiFi_modul < switch_WiFi_modul_Picker.Items.Count)
                {
                    switch_WiFi_modul_Picker.SelectedIndex = NotSecurityData.switch_WiFi_modul;
                }
                // As with GSM, the WiFi pickers must be rebuilt before the stored power mode and
                // schedule or channel index are checked against their item counts.
                Switch_WiFi_modul_Picker_SelectedIndexChanged(null, null);
                if (NotSecurityData.WiFi_powermode < WiFi_powermode_Picker.Items.Count)
                {
                    WiFi_powermode_Picker.SelectedIndex = NotSecurityData.WiFi_powermode;
                }
                if (NotSecurityData.WiFi_timeconnect < WiFi_timeconnect_Picker.Items.Count)
                {
                    WiFi_timeconnect_Picker.SelectedIndex = NotSecurityData.WiFi_timeconnect;
                }
                // Runs after the WiFi handler, so the stored SSID replaces the default
                // access-point name that the handler writes in mode 2.
                WiFi_ssid_Entry.Text = CONVERTS.GetStringFromFixedBytes(NotSecurityData.WiFi_ssid, 28);
                WiFi_Password_Entry.Text = "**********";
                if (NotSecurityData.switch_Bluetooth_modul < switch_Bluetooth_modul_Picker.Items.Count)
                {
                    switch_Bluetooth_modul_Picker.SelectedIndex = NotSecurityData.switch_Bluetooth_modul;
                }
                if (NotSecurityData.switch_LoRa_modul < switch_LoRa_modul_Picker.Items.Count)
                {
                    switch_LoRa_modul_Picker.SelectedIndex = NotSecurityData.switch_LoRa_modul;
                }

                // The LoRa section is shown only when the interface config enables LoRa and the
                // stored LoRa switch is 1; any other value hides it.
                if (configData.LoRa_Switch == 1 && NotSecurityData.switch_LoRa_modul == 1)
                {
                    SectionLoRa.IsVisible = true;
                }
                else
                {
                    SectionLoRa.IsVisible = false;
                }
            });
        }

        /// <summary>
        /// Сохранение секретных параметров
        /// </summary>
        /// <returns></returns>
        async Task<bool> SaveSecurityOptions()
        {
            // Works on a copy that is stored back into AppShell only after every check has passed.
            var LoadTable = AppShell.LoadTable;
            if (work_function_Picker.SelectedIndex != -1)
            {
                LoadTable.work_function = (byte)work_function_Picker.SelectedIndex;
            }

            // Converts the period row back to seconds. In modes 0 and 2 the picker holds one item
            // at index 0, so the stored value becomes 5. Index -1 stops the save with an alert.
            switch (time_integrirov_Picker.SelectedIndex)
            {
                case -1:
                    await Shell.Current.DisplayAlert("Ошибка", "Выберите период измерения", "OK");
                    return false;
                case 0:
                    LoadTable.time_integrirov = 5;
                    break;
                case 1:
                    LoadTable.time_integrirov = 10;
                    break;
                case 2:
                    LoadTable.time_integrirov = 30;
                    break;
                case 3:
                    LoadTable.time_integrirov = 60;
                    break;
                case 4:
                    LoadTable.time_integrirov = 120;
                    break;
                case 5:
                    LoadTable.time_integrirov = 300;
                    break;
                case 6:
                    LoadTable.time_integrirov = 600;
                    break;
            }

            if (ActionsOnSwitchOffPitanie_Picker.SelectedIndex != -1)
            {
                LoadTable.ActionsOnSwitchOffPitanie = (byte)ActionsOnSwitchOffPitanie_Picker.SelectedIndex;
            }

            // The heating-season bounds keep only day and month: the time is zeroed and the year
            // is written as 14, matching the 2014 used when showing them.
            LoadTable.StartHeatdate.Second = 0;
            LoadTable.StartHeatdate.Minute = 0;
            LoadTable.StartHeatdate.Hour = 0;
            LoadTable.StartHeatdate.Day = (byte)StartHeatdate_Picker.Date.Value.Day;
            LoadTable.StartHeatdate.Month = (byte)StartHeatdate_Picker.Date.Value.Month;
            LoadTable.StartHeatdate.Year = 14;
            LoadTable.EndHeatdate.Second = 0;
            LoadTable.EndHeatdate.Minute = 0;
            LoadTable.EndHeatdate.Hour = 0;
            LoadTable.EndHeatdate.Day = (byte)EndHeatdate_Picker.Date.Value.Day;
            LoadTable.EndHeatdate.Month = (byte)EndHeatdate_Picker.Date.Value.Month;
            LoadTable.EndHeatdate.Year = 14;

            // AppShell.LoadTable is updated at this point, even if SaveNOTSecurityOptions then
            // fails and nothing is sent.
            AppShell.LoadTable = LoadTable;
            return true;
        }

        /// <summary>
        /// Сохранение несекретных параметров
        /// </summary>
        /// <returns></returns>
        unsafe async Task<bool> SaveNOTSecurityOptions()
        {
            Structures.NotSecurityOptionsTable NotSecurityData = AppShell.NotSecurityOptionsTable;

            // Entry text is written into the fixed buffers with the same lengths used for reading:
            // 28 for the IP, 6 for the port, 12 for the login.
            CONVERTS.GetFixedBytesFromAnsiString(INF_IP_Entry.Text, NotSecurityData.INF_IP, 28);
            CONVERTS.GetFixedBytesFromAnsiString(INF_port_Entry.Text, NotSecurityData.INF_port, 6);
            CONVERTS.GetFixedBytesFromAnsiString(INF_Login_Entry.Text, NotSecurityData.INF_Login, 12);
            // Only a password the user has replaced is written; the unchanged mask keeps the
            // stored bytes.
            if (INF_Password_Entry.Text != "**********")
            {
                CONVERTS.GetFixedBytesFromAnsiString(INF_Password_Entry.Text, NotSecurityData.INF_Password, 12);
            }
            if (switch_GSM_modul_Picker.SelectedIndex != -1)
            {
                NotSecurityData.switch_GSM_modul = (byte)switch_GSM_modul_Picker.SelectedIndex;
            }
            // With GSM off the wait and schedule pickers still have "---" selected at index 0, so
            // they pass this check and store 0.
            if (GSM_wait_Picker.SelectedIndex != -1)
            {
                NotSecurityData.GSM_wait = (byte)GSM_wait_Picker.SelectedIndex;
            }
            else
            {
                // The alert is not awaited, so the method returns false at once while the dialog
                // is shown.
                Shell.Current.DisplayAlert("Ошибка", "Выберите режим ожидания GSM", "OK");
                return false;
            }
            if (GSM_timeconnect_Picker.SelectedIndex != -1)
            {
                NotSecurityData.GSM_timeconnect = (byte)GSM_timeconnect_Picker.SelectedIndex;
            }
            else
            {
                Shell.Current.DisplayAlert("Ошибка", "Выберите расписание подключения GSM", "OK");
                return false;
            }

            if (switch_WiFi_modul_Picker.SelectedIndex != -1)
            {
                NotSecurityData.switch_WiFi_modul = (byte)switch_WiFi_modul_Picker.SelectedIndex;
            }
            // Uses the table value, so the stored mode applies if the switch picker has no
            // selection. When WiFi is off, every WiFi field keeps its previously stored bytes.
            if (NotSecurityData.switch_WiFi_modul != 0)
            {
                if (WiFi_powermode_Picker.SelectedIndex != -1)
                {
                    NotSecurityData.WiFi_powermode = (byte)WiFi_powermode_Picker.SelectedIndex;
                }
                else
                {
                    Shell.Current.DisplayAlert("Ошибка", "Выберите режим работы WiFi", "OK");
                    return false;
                }
                // The same byte holds the schedule row in client mode and the channel row in
                // access-point mode, where channel = index + 1; e.g. channel 6 is stored as 5.
                if (WiFi_timeconnect_Picker.IsVisible)
                {
                    if (WiFi_timeconnect_Picker.SelectedIndex != -1)
                    {
                        NotSecurityData.WiFi_timeconnect = (byte)WiFi_timeconnect_Picker.SelectedIndex;
                    }
                    else
                    {
                        if (NotSecurityData.switch_WiFi_modul == 1)
                            Shell.Current.DisplayAlert("Ошибка", "Выберите расписание подключения WiFi", "OK");

                        if (NotSecurityData.switch_WiFi_modul == 2)
                            Shell.Current.DisplayAlert("Ошибка", "Выберите канал", "OK");

                        return false;
                    }
                }

                if (WiFi_ssid_Entry.IsVisible)
                {
                    // Length is counted in characters of the entry text; an empty SSID, or one
                    // longer than the 28-byte buffer, stops the save.
                    if (WiFi_ssid_Entry.Text.Length >= 1 && WiFi_ssid_Entry.Text.Length <= 28)
                    {
                        CONVERTS.GetFixedBytesFromAnsiString(WiFi_ssid_Entry.Text, NotSecurityData.WiFi_ssid, 28);
                    }
                    else
                    {
                        Shell.Current.DisplayAlert("Ошибка", "Выберите корректное SSID", "OK");
                        return false;
                    }
                }
                // The WiFi password buffer is 12 bytes, and it is written only when the entry is
                // visible and no longer holds the mask.
                if (WiFi_Password_Entry.IsVisible && WiFi_Password_Entry.Text != "**********")
                {
                    CONVERTS.GetFixedBytesFromAnsiString(WiFi_Password_Entry.Text, NotSecurityData.WiFi_Password, 12);
                }
            }

            if (switch_Bluetooth_modul_Picker.SelectedIndex != -1)
            {
                NotSecurityData.switch_Bluetooth_modul = (byte)switch_Bluetooth_modul_Picker.SelectedIndex;
            }

            if (switch_LoRa_modul_Picker.SelectedIndex != -1)
            {
                NotSecurityData.switch_LoRa_modul = (byte)switch_LoRa_modul_Picker.SelectedIndex;
            }

            // The edited copy is stored back only after all WiFi checks have passed.
            AppShell.NotSecurityOptionsTable = NotSecurityData;

            return true;
        }
        /// <summary>
        /// Нажатие на кнопку сохранения значений
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        async void SaveButton_Clicked(object sender, EventArgs e)
        {
            // The secure table is validated and stored first; if it fails, the non-secure table is
            // not checked at all.
            bool result = await SaveSecurityOptions();
            if (result)
                result = await SaveNOTSecurityOptions();
            if (result)
            {
                // The connection overlay is opened before SaveLoadTable starts the write to the
                // device.
                AppShell.openConnectionContent(this, "Запись настроек ...");
                AppShell.dataManager.SaveLoadTable();
            }
        }

        /// <summary>
        /// Нажатие на кнопку обновления значений
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void UpdateButton_Clicked(object sender, EventArgs e)
        {
            // Asks the data manager to reload the tables; the page is not redrawn here.
            AppShell.dataManager.UpdateLoadTable();
        }

        void Work_function_Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Modes 0 and 2 allow only a fixed period, and mode 1 offers the full list. Any other
            // index, such as -1, leaves the period picker unchanged.
            switch (work_function_Picker.SelectedIndex)
            {
                case 0:
                    SetPickerSingleItem(time_integrirov_Picker, "---");
                    break;
                case 1:
                    // SetPickerItems keeps the chosen period if its text is in the new list. After
                    // mode 0 or 2, the leftover "---" or "5 сек" matches nothing or only "5 сек".
                    SetPickerItems(time_integrirov_Picker, new string[] {"5 сек", "10 сек", "30 сек", "1 мин", "2 мин", "5 мин", "10 мин" });
                    break;
                case 2:
                    SetPickerSingleItem(time_integrirov_Picker, "5 сек");
                    break;
            }
            // Removes focus from the period picker after its items have been replaced.
            time_integrirov_Picker.Unfocus();
        }

        void Switch_GSM_modul_Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only index 0 counts as off. Any other value, including -1, shows both GSM pickers
            // with their full lists.
            if (switch_GSM_modul_Picker.SelectedIndex == 0)
            {
                //Выключен
                SetPickerSingleItem(GSM_wait_Picker, "---");
                GSM_wait_Grid.IsVisible = false;
                SetPickerSingleItem(GSM_timeconnect_Picker, "---");
                GSM_timeconnect_Grid.IsVisible = false;
            }
            else
            {
                //Режим GSM ожидания
                SetPickerItems(GSM_wait_Picker, new string[] { "Выключен", "Включен" });
                GSM_wait_Grid.IsVisible = true;
                //Расписание подкл. GSM
                SetPickerItems(GSM_timeconnect_Picker, new string[] { "В 24:00", "В 24:00, 7:00", "В 24:00, 7:00, 12:00",
                                                                                    "В 24:00, 7:00, 16:00", "В 24:00, 7:00, 12:00, 16:00",
                                                                                    "В 24:00, 7:00, 12:00, 16:00, 20:00", "Каждый час" });
                GSM_timeconnect_Grid.IsVisible = true;
            }
        }

        void Switch_WiFi_modul_Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Read only for the serial number, which goes into the default access-point SSID.
            Structures.LoadTable LoadTable = AppShell.LoadTable;
            switch (switch_WiFi_modul_Picker.SelectedIndex)
            {
                // Client mode: the schedule list reuses the GSM schedule texts, so a schedule
                // picked earlier in this mode is kept by text.
                case 1:
                    //Клиент ******************************************
                    WiFi_powermode_Grid.IsVisible = true;
                    SetPickerItems(WiFi_powermode_Picker, new string[] { "От внешнего питания", "От внутреннего и внешнего питания" });
                    WiFi_timeconnect_Grid.IsVisible = true;
                    timeconnect_chenal_label.Text = "Расписание подкл.";
                    //Расписание подкл. WiFi
                    SetPickerItems(WiFi_timeconnect_Picker, new string[] { "В 24:00", "В 24:00, 7:00", "В 24:00, 7:00, 12:00",
                                                                                    "В 24:00, 7:00, 16:00", "В 24:00, 7:00, 12:00, 16:00",
                                                                                    "В 24:00, 7:00, 12:00, 16:00, 20:00", "Каждый час" });
                    WiFi_ssid_Grid.IsVisible = true;
                    WiFi_ssid_Entry.IsEnabled = true;
                    WiFi_Password_Grid.IsVisible = true;
                    WiFi_Password_Entry.IsEnabled = true;
                    break;
                // Access-point mode relabels the schedule row as a channel picker and fills it
                // with channels 1 to 13. A schedule selected in client mode does not match any
                // channel text and is dropped.
                case 2:
                    //Точка доступа ******************************************
                    WiFi_powermode_Grid.IsVisible = true;
                    SetPickerItems(WiFi_powermode_Picker, new string[] { "От внешнего питания", "От внутреннего и внешнего питания" });
                    WiFi_timeconnect_Grid.IsVisible = true;
                    timeconnect_chenal_label.Text = "Канал";
                    //Канал
                    string[] channels = new string[13];
                    for (int i = 1; i <= 13; i++)
                    {
                        channels[i - 1] = $"{i}";
                    }
                    SetPickerItems(WiFi_timeconnect_Picker, channels);
                    WiFi_ssid_Grid.IsVisible = true;
                    WiFi_ssid_Entry.IsEnabled = true;
                    // Overwrites any typed SSID with a default that includes the serial number; on
                    // page load, ShowNotSecurityOptions then restores the stored SSID.
                    WiFi_ssid_Entry.Text = $"Tordanex03 ser.N {LoadTable.Serial_number}";
                    WiFi_Password_Grid.IsVisible = true;
                    WiFi_Password_Entry.IsEnabled = true;
                    break;
                // Index 0, -1 and any other value hide all WiFi fields and clear the SSID and
                // password text, so the password mask is lost too.
                default:
                    //Выключен ******************************************
                    WiFi_powermode_Grid.IsVisible = false;
                    SetPickerSingleItem(WiFi_powermode_Picker, "---");
                    WiFi_timeconnect_Grid.IsVisible = false;
                    timeconnect_chenal_label.Text = "Расписание подкл.";
                    SetPickerSingleItem(WiFi_timeconnect_Picker, "---");
                    WiFi_ssid_Grid.IsVisible = false;
                    WiFi_ssid_Entry.IsEnabled = false;
                    WiFi_ssid_Entry.Text = "";
                    WiFi_Password_Grid.IsVisible = false;
                    WiFi_Password_Entry.IsEnabled = false;
                    WiFi_Password_Entry.Text = "";
                    break;
            }
        }

        /// <summary>
        /// Replaces a picker's items while keeping the current choice if the same text appears in
        /// the new list, e.g. "10 сек" stays selected when the list is rebuilt.
        /// </summary>
        void SetPickerItems(Picker picker, string[] strings)
        {
            string SelectedText = "";
            if (picker.SelectedIndex != -1)
            {
                SelectedText = picker.SelectedItem.ToString();
            }
            // The selection is cleared before the items, so SelectedIndex never points past the
            // emptied list.
            picker.SelectedIndex = -1;
            picker.Items.Clear();
            foreach (string s in strings)
            {
                picker.Items.Add(s);
                // The matching item is selected at the moment it is added, so if texts repeated,
                // the last match would win.
                if (SelectedText == s)
                {
                    picker.SelectedIndex = picker.Items.Count - 1;
                }
            }
            // Undoes the disabling done by SetPickerSingleItem.
            picker.IsEnabled = true;
        }

        /// <summary>
        /// Locks a picker to one read-only value. That value is selected at index 0, so the save
        /// checks for -1 pass and the saved index is 0.
        /// </summary>
        void SetPickerSingleItem(Picker picker, string Text)
        {
            picker.IsEnabled = false;
            picker.SelectedIndex = -1;
            picker.Items.Clear();
            picker.Items.Add(Text);
            // With one item this is always index 0.
            picker.SelectedIndex = picker.Items.Count - 1;
        }



    }
}
