/*
 * Lists nearby Bluetooth LE devices and connects to a chosen one. When a Bluetooth adapter exists,
 * the constructor subscribes to the adapter events and starts a scan. Each advertisement then adds
 * or refreshes a row in BluetoothDevices, which is bound to the list view. A row's button command
 * passes the device to ConnectToDevice, which stops scanning, shows the shared connection form,
 * and on success raises the MTU and notifies App.dataManager. OnDisappearing stops the scan and
 * unsubscribes, and OnAppearing subscribes again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using QuaviTec.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;


namespace QuaviTec
{
    /// <summary>
    /// Страница Bluetooth для поиска, подключения и обмена данными с устройствами
    /// </summary>
    public partial class BluetoothPage : ContentPage
    {
        #region Публичные свойства и поля

        public ObservableCollection<BluetoothModel> BluetoothDevices { get; set; }

        #endregion

        #region Конструктор и инициализация

        public BluetoothPage()
        {
            InitializeComponent();
            // Registers this instance in the static App.bluetoothPage, so other code can reach the
            // page.
            App.bluetoothPage = this;

            // Without an adapter, BluetoothDevices stays null and no handlers are attached, so the
            // search button is disabled to keep StartScanDevice from being reached through it.
            if (App.IsExistBluetooth)
            {
                BluetoothDevices = new ObservableCollection<BluetoothModel>();
                BluetoothListView.ItemsSource = BluetoothDevices;
                
                // Подписываемся на события Bluetooth
                App.BLEClass.ble.Adapter.DeviceDisconnected += Bluetooth_DeviceDisconnected;
                App.BLEClass.ble.Adapter.DeviceConnectionLost += Bluetooth_DeviceConnectionLost;
                App.BLEClass.ble.Adapter.DeviceConnectionError += Bluetooth_DeviceConnectionError;
                App.BLEClass.ble.Adapter.DeviceAdvertised += Bluetooth_DeviceAdvertised;

                StartScanDevice();
            }
            else
            {
                FindDeviceButton.Text = "Поиск устройств";
                FindDeviceButton.IsEnabled = false;
                LabelFooter.Text = "Bluetooth передатчик не найден или отключен";
            }
        }

        #endregion

        #region Bluetooth методы

        public async void CheckWriteRead()
        {
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The handlers removed in OnDisappearing are attached again when the page comes back;
            // each is removed first, so the constructor's subscription is not doubled.
            if (App.IsExistBluetooth)
            {
                App.BLEClass.ble.Adapter.DeviceDisconnected -= Bluetooth_DeviceDisconnected;
                App.BLEClass.ble.Adapter.DeviceConnectionLost -= Bluetooth_DeviceConnectionLost;
                App.BLEClass.ble.Adapter.DeviceConnectionError -= Bluetooth_DeviceConnectionError;
                App.BLEClass.ble.Adapter.DeviceAdvertised -= Bluetooth_DeviceAdvertised;
                App.BLEClass.ble.Adapter.DeviceDisconnected += Bluetooth_DeviceDisconnected;
                App.BLEClass.ble.Adapter.DeviceConnectionLost += Bluetooth_DeviceConnectionLost;
                App.BLEClass.ble.Adapter.DeviceConnectionError += Bluetooth_DeviceConnectionError;
                App.BLEClass.ble.Adapter.DeviceAdvertised += Bluetooth_DeviceAdvertised;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Both calls use null-conditional access because this also runs when no Bluetooth
            // adapter was found.
            App.BLEClass?.StopScan();
            
            if (App.BLEClass?.ble?.Adapter != null)
            {
                App.BLEClass.ble.Adapter.DeviceDisconnected -= Bluetooth_DeviceDisconnected;
                App.BLEClass.ble.Adapter.DeviceConnectionLost -= Bluetooth_DeviceConnectionLost;
                App.BLEClass.ble.Adapter.DeviceConnectionError -= Bluetooth_DeviceConnectionError;
                App.BLEClass.ble.Adapter.DeviceAdvertised -= Bluetooth_DeviceAdvertised;
            }
        }

        /// <summary>
        /// Запуск сканирования устройств
        /// </summary>
        public async void StartScanDevice()
        {
            // The running scan is stopped before the list is cleared, so a scan already in
            // progress does not keep filling the fresh list.
            await App.BLEClass.StopScan();
            BluetoothDevices.Clear();
            
            FindDeviceButton.Text = "Идет поиск...";
            FindDeviceButton.IsEnabled = false;
            LabelFooter.IsVisible = false;
            
            // StartScan is awaited, so the button stays disabled and the footer hidden until the
            // scan finishes; every advertisement during that time goes through
            // Bluetooth_DeviceAdvertised.
            await App.BLEClass.StartScan();
            
            FindDeviceButton.Text = "Поиск устройств";
            FindDeviceButton.IsEnabled = true;
            LabelFooter.IsVisible = true;
        }

        private void Bluetooth_DeviceConnectionError(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
        {
        }

        private void Bluetooth_DeviceConnectionLost(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceErrorEventArgs e)
        {
            // The shared connection form is created on demand, then reused to show the
            // lost-connection message.
            if (App.connectionContent == null)
                App.app.CreateFormContent(this, "");
            App.connectionContent.SetMessage("Соединение прервано");
            App.connectionContent.SetButtonText("OK");
        }

        private void Bluetooth_DeviceDisconnected(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
        }

        /// <summary>
        /// Обработчик обнаружения нового Bluetooth устройства
        /// </summary>
        private void Bluetooth_DeviceAdvertised(object sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            // Advertisement events can arrive off the UI thread, and the collection bound to the
            // list view must be changed on the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                BluetoothModel row = null;
                if (BluetoothDevices.Count != 0)
                    row = BluetoothDevices.FirstOrDefault(d => d.Name == e.Device.Name);
                
                if (row != null)
                {
                    row.Rssi = e.Device.Rssi.ToString() ?? "";
                    row.device = e.Device;
                }
                else
                {
                    bool isEnable = true;
                    // Devices with a null or empty name never get a row.
                    if ((e != null)&&(e.Device.Name != null)&&(e.Device.Name != ""))
                    {
                        // Only devices whose name contains this marker get an enabled connect
                        // button; the others are listed but cannot be chosen.
                        isEnable = e.Device.Name.Contains("Tordanex03");
                        BluetoothDevices.Add(new BluetoothModel
                        {
                            device = e.Device,
                            Name = e.Device.Name,
                            Rssi = e.Device.Rssi.ToString(),
                            Image = "bluetooth.png",
                            IsEnableButton = isEnable,
                            ButtonCommand = new Command(Connectbutton_Clicked)
                        });
                    }
                }
            });
        }

        #endregion

        #region Обработчики событий UI

        private void Connectbutton_Clicked(object parameter)
        {
            if (parameter != null) 
            {
                // The command parameter is cast with as, so a value that is not an IDevice arrives
                // as null.
                ConnectToDevice(parameter as IDevice);
            }
        }

        private void FindDeviceButton_Clicked(object sender, EventArgs e)
        {
            StartScanDevice();
        }

        /// <summary>
        /// Подключение к выбранному устройству
        /// </summary>
        private async void ConnectToDevice(IDevice device)
        {
            // Scanning stops first, so advertisements no longer change the list while the
            // connection is made.
            await App.BLEClass.StopScan();

            // The returned source is handed to the connect call for the form's cancel button, and
            // App.connectionContent is read only after this call.
            var sourceForCancelConnectButton = App.app.CreateFormContent(this, "");

            var result = await App.BLEClass.ConnectToDevice(device, App.connectionContent, sourceForCancelConnectButton);
            // ConnectToDevice reports success with the exact string "OK"; any other value goes to
            // the error branch.
            if (result == "OK")
            {
                // The larger MTU is requested only after a successful connection, before the data
                // manager is told about the Bluetooth link.
                await device.RequestMtuAsync(255);
                await App.dataManager.OnConnect(DataManager.connectInterface.Bluetooth);
            }
            else
            {
                App.connectionContent.SetMessage("Ошибка подключения");
                App.connectionContent.SetButtonText("OK");
                // After a failure the form shows an error, and a new scan refills the list so the
                // user can try again.
                StartScanDevice();
            }
        }

        private void CancelConnect()
        {
        }

        #endregion
    }
}
