/*
 * Sets up the app's device links and hosts a separately built module that runs the session over
 * them. At startup, App probes Bluetooth LE, creates the serial port, data manager and protocol
 * objects, and shows the shell in a small centred login window. LoadModule enlarges the window
 * and, for "v3.1", builds SyvaRel.AppShell by reflection, passing it a send delegate, the
 * identification table as bytes, the folder paths and callbacks into the connection popup.
 * CloseConnectFromDevice reverses this: it shuts every link, restores the shell and login size,
 * and drops the module. BluetoothClass connects to a device, feeds incoming indications through
 * Protocol and DataManager, and frames outgoing data for its write characteristic.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Microsoft.Win32;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Loader;

namespace QuaviTec
{
    public partial class App : Application
    {
        #region Variable 
        AssemblyLoadContext ModuleAssemblyLoadContext = null;
        /// <summary>
        /// Holds the live module instance, whose methods are called by name through reflection;
        /// null means no module is loaded.
        /// </summary>
        public static Object ModuleClass = null;
        private Converts CONVERTS = new Converts();
        private static Window window;
        private static Microsoft.Maui.Devices.DisplayInfo displayInfo;
        public static String DownloadPath = "", ApplicationPath = "";
        public static BluetoothPage bluetoothPage = null;
        public static TCPIPserverPage tcpIPserverPage = null;
        public static TCPIPclientPage tcpIPclientPage = null;
        public static App app;
        /// <summary>
        /// BLEClass and ble are set only when the constructor finds the adapter available and
        /// switched on, which IsExistBluetooth then reports as true.
        /// </summary>
        public static BluetoothClass BLEClass = null;
        public static IBluetoothLE ble = null;
        public static Boolean IsExistBluetooth = false;
        public static ComPortClass ComPort = null;
        public static TCPIPserverClass TCPIPserver = null;
        public static ConnectionContent connectionContent = null;
        public static DataManager dataManager;
        /// <summary>
        /// Bound to CloseConnectFromDevice in the constructor and wrapped into the module's
        /// CloseConnect delegate, so the module can end the session itself.
        /// </summary>
        public CloseConnectionHandler closeConnectionHandler;
        /// <summary>
        /// Converted to bytes only when LoadModule runs, so the module receives whatever the table
        /// holds at that moment.
        /// </summary>
        public static Structures.IdentificationTable IdentificationTable = new Structures.IdentificationTable();
        public static Protocol protocolData = null;
        /// <summary>
        /// Login size, applied in CreateWindow and restored by CloseConnectFromDevice.
        /// </summary>
        private int LoginWindowWidth = 600, LoginWindowHeight = 550;

        public delegate void CloseConnectionHandler();
        /// <summary>
        /// Same shape as BluetoothClass.SendData; the returned int is the result of the
        /// characteristic write.
        /// </summary>
        public delegate Task<int> SendDataEventHandler(byte[] Data, ushort Command, byte Option1, byte Option2, byte Option3, byte Option4);
        #endregion

        #region Create
        public App()
        {
            this.InitializeComponent();
            App.Current.UserAppTheme = AppTheme.Light;
            try
            {
                // Any exception while probing the plugin is treated the same as having no
                // Bluetooth.
                if (CrossBluetoothLE.Current.IsAvailable && CrossBluetoothLE.Current.IsOn)
                {
                    App.ble = CrossBluetoothLE.Current;
                    BLEClass = new BluetoothClass(App.ble);
                    App.IsExistBluetooth = true;
                }
                else
                {
                    App.IsExistBluetooth = false;
                }
            }
            catch
            {
                App.IsExistBluetooth = false;
            }
            // Always created, which is why CloseConnectFromDevice can call ClosePort without a
            // null check.
            App.ComPort = new ComPortClass();

            dataManager = new DataManager();

            protocolData = new Protocol();

            // The module keeps its files in the app's folder and offers archives in Downloads.
            ApplicationPath = FileSystem.AppDataDirectory;
            DownloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

            closeConnectionHandler = new CloseConnectionHandler(CloseConnectFromDevice);

            Routing.RegisterRoute(nameof(AppShell), typeof(AppShell));

            this.MainPage = new AppShell();

            // The static reference is set last; LoadModule reads closeConnectionHandler through
            // it.
            app = this;
        }
        #endregion
        #region Connect and Disconnect

        /// <summary>
        /// Tears down Bluetooth, serial port, TCP server and TCP client in turn, then rebuilds the
        /// shell so the user returns to the start page.
        /// </summary>
        public void CloseConnectFromDevice()
        {
            if (App.BLEClass != null)
            {
                App.BLEClass.DisconnectDevice();
            }
            App.ComPort.ClosePort();
            if (App.TCPIPserver != null)
            {
                App.TCPIPserver.DisconnectAndStopWait();
            }
            App.tcpIPclientPage?.Disconnect();
            this.MainPage = new AppShell();
            App.window.Width = this.LoginWindowWidth;
            App.window.Height = this.LoginWindowHeight;
            // Centres the window in device-independent units: on a 1920x1080 display at density
            // 1.5 the area is 1280x720, so X = (1280 - 600) / 2 = 340 and Y = (720 - 550) / 2 =
            // 85.
            App.window.X = ((App.displayInfo.Width) / App.displayInfo.Density - App.window.Width) / 2;
            App.window.Y = ((App.displayInfo.Height) / App.displayInfo.Density - App.window.Height) / 2;
            // Dropping the module reference before the forced collection lets objects held only by
            // the module be collected and finalized now.
            App.ModuleClass = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        #endregion
        #region Load and Unload Assembly

        /// <summary>
        /// Window and page change for every version, but only "v3.1" builds a module and returns
        /// true; any other value returns false with the blank page left in place.
        /// </summary>
        public async Task<bool> LoadModule(String version, SendDataEventHandler SendData, CancellationTokenSource cancellationTokenSource_in = null)
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                this.MainPage = new ContentPage();
                App.window.Width = 1100;
                App.window.Height = 850;
                App.window.X = ((App.displayInfo.Width) / App.displayInfo.Density - App.window.Width) / 2;
                App.window.Y = ((App.displayInfo.Height) / App.displayInfo.Density - App.window.Height) / 2;
            });
            Thread.Sleep(50);

            if (version == "v3.1")
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // Each App member is wrapped in the module's own delegate type.
                    // App.connectionContent must already be set, because creating a delegate from
                    // a method of a null instance throws.
                    Structures.IdentificationTable tempTable = App.IdentificationTable;
                    SyvaRel.AppShell.DataEventHandler SendDataHandler = new SyvaRel.AppShell.DataEventHandler(SendData);
                    SyvaRel.AppShell.CloseConnect CloseConnectHandler = new SyvaRel.AppShell.CloseConnect(App.app.closeConnectionHandler);
                    SyvaRel.AppShell.SetMessageInConnectionContent SetMessageThroughCallback = App.connectionContent.SetMessage;
                    SyvaRel.AppShell.SetProgressInConnectionContent SetProgressThroughCallback = App.connectionContent.SetProgress;
                    SyvaRel.AppShell.SetButtonTextInConnectionContent SetButtonTextThroughCallback = App.connectionContent.SetButtonText;
                    SyvaRel.AppShell.CloseConnectionContent CloseConnectionContentThroughCallback = App.connectionContent.CloseContent;
                    SyvaRel.AppShell.OpenConnectionContent OpenConnectionContentThroughCallback = this.CreateFormContent;

                    // The ten constructor arguments are matched by position and exact type, so
                    // their order and types must match the module's constructor.
                    ModuleClass = typeof(SyvaRel.AppShell).Assembly.CreateInstance("SyvaRel.AppShell", false, System.Reflection.BindingFlags.ExactBinding, null, new object[] {
                        SendDataHandler, CONVERTS.StructuraToByte(tempTable), CloseConnectHandler, ApplicationPath, DownloadPath, SetMessageThroughCallback, SetProgressThroughCallback, SetButtonTextThroughCallback, CloseConnectionContentThroughCallback, OpenConnectionContentThroughCallback}, null, null);
                    // CreateForm is invoked with no arguments; it is expected to build the
                    // module's UI.
                    ModuleClass.GetType().GetMethod("CreateForm").Invoke(ModuleClass, null);
                });
                return true;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Forwards the error notice to the module's method of the same name, and does nothing when
        /// no module is loaded.
        /// </summary>
        public void GetErrorConnect()
        {
            if (ModuleClass != null)
            {
                ModuleClass.GetType().GetMethod("GetErrorConnect").Invoke(ModuleClass, null);
            }
        }

        /// <summary>
        /// Returns the token source at once, while the popup is created later on the main thread.
        /// If a popup already exists, no new one is shown and the returned source is tied to none.
        /// </summary>
        public CancellationTokenSource CreateFormContent(Page contentPage, string Message)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.Token.Register(() => {; });
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (App.connectionContent == null)
                {
                    App.connectionContent = new ConnectionContent(Message, cts);
                    contentPage.ShowPopupAsync(App.connectionContent, cts.Token);
                }
            });
            return cts;
        }

        /// <summary>
        /// Stores the window and display info in static fields; LoadModule and
        /// CloseConnectFromDevice reposition them, so this must run first.
        /// </summary>
        protected override Window CreateWindow(IActivationState activationState)
        {
            displayInfo = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo;
            window = base.CreateWindow(activationState); // Window
            window.Destroying += Window_Destroying;
            window.Width = LoginWindowWidth;
            window.Height = LoginWindowHeight;
            window.X = ((displayInfo.Width) / displayInfo.Density - window.Width) / 2;
            window.Y = ((displayInfo.Height) / displayInfo.Density - window.Height) / 2;

            return window;
        }

        void Window_Destroying(object sender, EventArgs e)
        {
        }
    }
    /// <summary>
    /// Owns one BLE link: connecting, discovering the service and characteristics, receiving
    /// indications and writing framed packets.
    /// </summary>
    public class BluetoothClass
    {
        #region VARIABLE
        public readonly IBluetoothLE ble;
        private App.SendDataEventHandler SendDataEventHandler;
        private IService OurBLEservice;
        /// <summary>
        /// Static, so they are shared by every instance; DisconnectDevice clears both.
        /// </summary>
        private static ICharacteristic CharacteristicsForRead;
        private static ICharacteristic CharacteristicsForWrite;
        private IDevice connectedDevice;

        /// <summary>
        /// Service and characteristic ids are matched by prefix against their lowercase string
        /// form; RX is written to, TX delivers indications.
        /// </summary>
        readonly string SERVICE_UUID = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        readonly string CHARACTERISTIC_UUID_RX = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        readonly string CHARACTERISTIC_UUID_TX = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        #endregion
        #region SCAN
        public BluetoothClass(IBluetoothLE ble_in)
        {
            ble = ble_in;
            // Passed along with each received packet to DataManager, so replies go back over this
            // same link.
            SendDataEventHandler = SendData;
            // Subscribed once here, not on every scan, so handlers do not pile up.
            ble.StateChanged += (s, e) =>
            {
            };
        }
        public async Task StopScan()
        {
            if (ble.Adapter.IsScanning == true)
            {
                await ble.Adapter.StopScanningForDevicesAsync();
            }
        }
        public async Task StartScan()
        {
            var state = ble.State;

            // 30000 ms, a 30-second scan.
            ble.Adapter.ScanTimeout = 30000;   // Длительность сканирования
            
            ble.Adapter.ScanMode = Plugin.BLE.Abstractions.Contracts.ScanMode.LowPower; // Тип сканирования

            await ble.Adapter.StartScanningForDevicesAsync();
        }
        #endregion
        #region CONNECT

        /// <summary>
        /// Returns "OK" on success, otherwise a message. Every failure path cancels cancelSource
        /// first.
        /// </summary>
        public async Task<string> ConnectToDevice(IDevice device, ConnectionContent connectionContent, CancellationTokenSource cancelSource)
        {
            // Stored before connecting so DisconnectDevice can reach the device later.
            connectedDevice = device;

            connectionContent.SetMessage("Установка соединения с " + device.Name);

            try
            {
                await ble.Adapter.ConnectToDeviceAsync(device);
            }
            catch (DeviceConnectionException exceptEx)
            {
                cancelSource.Cancel();
                return "Не удается подключиться к устройству " + exceptEx.Message;
            }
            catch (Exception ex)
            {
                cancelSource.Cancel();
                return "Не удается подключиться к устройству " + ex.Message;
            }

            connectionContent.SetMessage("Соединение установлено");

            // Service discovery honours the caller's token.
            IReadOnlyList<IService> ServiceList = await device.GetServicesAsync(cancelSource.Token);

            connectionContent.SetMessage("Сервисы извлечены");

            Boolean IsHaveNeedServices = false;
            foreach (IService service in ServiceList)
            {
                if (service.Id.ToString().StartsWith(SERVICE_UUID))
                {
                    IsHaveNeedServices = true;
                    OurBLEservice = service;
                    Boolean IsHaveCharacteristicForRead = false, IsHaveCharacteristicForWrite = false;
                    IReadOnlyList<ICharacteristic> characteristicsList = await service.GetCharacteristicsAsync();
                    foreach (ICharacteristic characteristic in characteristicsList)
                    {
                        // Properties must equal Indicate exactly; a characteristic that also
                        // reports another flag, such as Indicate plus Read, does not match. The
                        // same holds for Write below.
                        if (characteristic.Uuid.ToString().StartsWith(CHARACTERISTIC_UUID_TX) && characteristic.Properties == Plugin.BLE.Abstractions.CharacteristicPropertyType.Indicate)
                        {
                            IsHaveCharacteristicForRead = true;
                            CharacteristicsForRead = characteristic;
                            // Removing before adding keeps a single subscription when the same
                            // characteristic object is found again on a reconnect.
                            CharacteristicsForRead.ValueUpdated -= CharacteristicsForRead_ValueUpdated;
                            CharacteristicsForRead.ValueUpdated += CharacteristicsForRead_ValueUpdated;
                            // Waits one second, then turns on indications, after which incoming
                            // values arrive through ValueUpdated.
                            await Task.Delay(1000);
                            await characteristic.StartUpdatesAsync(cancelSource.Token);                            
                        }
                        if (characteristic.Uuid.ToString().StartsWith(CHARACTERISTIC_UUID_RX) && characteristic.Properties == Plugin.BLE.Abstractions.CharacteristicPropertyType.Write)
                        {
                            IsHaveCharacteristicForWrite = true;
                            CharacteristicsForWrite = characteristic;
                        }
                    }
                    // Checked for each matching service; the first one missing either
                    // characteristic ends the connection with an error.
                    if ((IsHaveCharacteristicForRead == false) || (IsHaveCharacteristicForWrite == false))
                    {
                        cancelSource.Cancel();
                        await ble.Adapter.DisconnectDeviceAsync(device);
                        return "Устройство НЕ передает характристики на чтение и запись";
                    }
                }
            }
            // Reached when no service id starts with SERVICE_UUID.
            if (IsHaveNeedServices == false)
            {
                cancelSource.Cancel();
                await ble.Adapter.DisconnectDeviceAsync(device);
                return "Нет нужного сервиса. Устройство НЕ Аксиома-03";
            }
            return "OK";
        }

        /// <summary>
        /// Each indication is unframed by Protocol; only status 1 is handed to DataManager, and any
        /// other status drops the data.
        /// </summary>
        private async void CharacteristicsForRead_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {
            Byte[] ReceiveData = e.Characteristic.Value;

            Protocol.DataPacketStruct Packet = App.protocolData.PripareDataForRead(ReceiveData, ReceiveData.Length, out int status);
            switch (status)
            {
                case 1:
                    await App.dataManager.DataReceiveManager(SendDataEventHandler, Packet.Command, Packet.Option1, Packet.Option2, Packet.Option3, Packet.Option4, Packet.Data);
                    break;
            }

        }
        #endregion
        #region WRITE&READ
        /// <summary>
        /// Framing and writing run on the main thread; Answer is filled in inside the lambda.
        /// CharacteristicsForWrite must have been set by a successful ConnectToDevice.
        /// </summary>
        public async Task<int> SendData(byte[] Data, ushort Command, byte Option1, byte Option2, byte Option3, byte Option4)
        {
            int Answer = 0;
            await Microsoft.Maui.Controls.Device.InvokeOnMainThreadAsync(async () =>
            {
                byte[] DataPacket = App.protocolData.PripareDataForSend(Data, Command, Option1, Option2, Option3, Option4);
                Answer = await CharacteristicsForWrite.WriteAsync(DataPacket);
            });
            return Answer;
        }
        #endregion
        #region COMMON
        /// <summary>
        /// Does nothing unless the read characteristic is set. Declared async void, so the caller
        /// continues before the disconnect finishes. Stops indications and unsubscribes before
        /// disposing the services and device.
        /// </summary>
        public async void DisconnectDevice()
        {
            if (CharacteristicsForRead != null)
            {
                await CharacteristicsForRead.StopUpdatesAsync();
                CharacteristicsForRead.ValueUpdated -= CharacteristicsForRead_ValueUpdated;
                CharacteristicsForRead.Service.Dispose();
                CharacteristicsForRead = null;
                CharacteristicsForWrite?.Service?.Dispose();
                CharacteristicsForWrite = null;
                OurBLEservice.Dispose();
                OurBLEservice = null;
                await ble.Adapter.DisconnectDeviceAsync(connectedDevice);
                connectedDevice.Dispose();
                connectedDevice = null;
            }
        }

        #endregion
    }
}
