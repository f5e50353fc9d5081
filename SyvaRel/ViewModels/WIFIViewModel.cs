/*
 * Presents a Wi-Fi module's state to a page. A half-second timer, started and stopped by
 * page-appearing and page-disappearing messages, copies fields of the shared AppShell.WIFIStatus
 * into bindable properties on the main thread and asks AppShell.dataManager to read the Wi-Fi log.
 * Log text comes in through AppendLogEntry, is split into lines and is capped at 500 entries. The
 * Connect and Disconnect commands forward to dataManager and set IsBusy, which the next status
 * refresh clears.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.ObjectModel;
using System.Timers;
using SyvaRel.Views;
using static SyvaRel.Structures;
using Timer = System.Timers.Timer;

namespace SyvaRel.ViewModels
{
    public partial class WIFIViewModel : ObservableObject
    {
        /// <summary>
        /// Fires every 500 ms on a thread-pool thread; AutoReset keeps it repeating until StopTimer
        /// or Dispose stops it.
        /// </summary>
        private readonly Timer _updateTimer;
        private const byte WIFI_SWITCH_OFF = 0;
        private const byte WIFI_SWITCH_ON = 1;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanConnect))]
        [NotifyPropertyChangedFor(nameof(CanDisconnect))]
        private bool isModuleEnabled;

        [ObservableProperty]
        private bool isConnectedToSSID;


        [ObservableProperty]
        private bool isConnectedToServer;

        /// <summary>
        /// Starts with the same text UpdateStatus writes when the first IP byte is zero, so the
        /// view looks the same before the first refresh.
        /// </summary>
        [ObservableProperty]
        private string iPAddressText = "IP адрес: не определен";

        [ObservableProperty]
        private string rSSIText = "Уровень сигнала: не определен";

        [ObservableProperty]
        private string rSSIIcon = "signal_none.png";

        [ObservableProperty]
        private string statusText = "Статус: не определен";

        /// <summary>
        /// These four properties start with the values used by the default case of
        /// UpdateStatusText.
        /// </summary>
        [ObservableProperty]
        private string statusIcon = "status_unknown.png";

        [ObservableProperty]
        private string statusBackgroundColor = "#F8F9FA";

        [ObservableProperty]
        private string statusStrokeColor = "#E9ECEF";

        /// <summary>
        /// The newest line is last, and AppendLogEntry keeps at most 500 lines.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> logEntries = new();

        [ObservableProperty]
        private bool hasLogEntries;

        /// <summary>
        /// Set true by Connect or Disconnect and reset by each successful UpdateStatus, so the
        /// buttons stay disabled until fresh state has been read.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanConnect))]
        [NotifyPropertyChangedFor(nameof(CanDisconnect))]
        private bool isBusy;

        public WIFIViewModel()
        {
            // The timer is created stopped and only begins ticking when StartTimer runs.
            _updateTimer = new Timer(500);
            _updateTimer.Elapsed += OnTimerElapsed;
            _updateTimer.AutoReset = true;

            // Listens for WIFIPage messages sent with the "PageAppearing" token; the weak
            // registration does not keep this view model alive.
            WeakReferenceMessenger.Default.Register<WIFIPage, string>(this, "PageAppearing", (r, sender) =>
            {
                StartTimer();
            });

            WeakReferenceMessenger.Default.Register<WIFIPage, string>(this, "PageDisappearing", (r, sender) =>
            {
                StopTimer();
            });
        }

        public void StartTimer()
        {
            // The refresh right after starting means the page does not wait 500 ms for its first
            // values.
            _updateTimer.Start();
            UpdateStatus();
        }

        private void StopTimer()
        {
            _updateTimer.Stop();
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // A tick that lands while another page is current does nothing.
            if (Shell.Current?.CurrentPage is WIFIPage)
            {
                // Elapsed runs off the UI thread, so the property updates that drive bindings, and
                // the log read, are posted to the main thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    UpdateStatus();
                    ReadLog();
                });
            }
        }

        /// <summary>
        /// Flags are read as first bytes of fixed buffers compared with 1, an RSSI of zero means no
        /// reading, and a zero first IP byte means no address. Any exception is only written to the
        /// console, which leaves earlier values and IsBusy unchanged.
        /// </summary>
        public unsafe void UpdateStatus()
        {
            try
            {
                var status = AppShell.WIFIStatus;

                IsModuleEnabled = status.SwitchModule[0] == WIFI_SWITCH_ON;
                IsConnectedToSSID = status.IsConnectedToSSID[0] == 1;
                IsConnectedToServer = status.IsConnectedToServer[0] == 1;

                // Example: an RSSI of -65 shows "-65 dB" with signal_good.png.
                if (status.RSSI != 0)
                {
                    RSSIText = $"Уровень сигнала: {status.RSSI} dB";
                    RSSIIcon = GetRSSIIcon(status.RSSI);
                }
                else
                {
                    RSSIText = "Уровень сигнала: не определен";
                    RSSIIcon = "signal_none.png";
                }

                if (status.IP[0] != 0)
                {
                    unsafe
                    {
                        // Passes the fixed IP buffer with a length of 16 to Converts to turn it
                        // into text.
                        IPAddressText = $"IP адрес: {_converts.GetStringFromFixedBytes(status.IP, 16)}";
                    }
                }
                else
                {
                    IPAddressText = "IP адрес: не определен";
                }

                UpdateStatusText(status.Status[0]);
                // Clears the busy flag a command set, re-enabling the buttons once fresh state is
                // shown.
                IsBusy = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка обновления статуса Wi-Fi: {ex.Message}");
            }
        }

        /// <summary>
        /// Thresholds: -50 and above is strong, -70 to -51 good, -90 to -71 weak and anything lower
        /// none; for example, -75 gives signal_weak.png.
        /// </summary>
        private string GetRSSIIcon(int rssi)
        {
            if (rssi >= -50) return "signal_strong.png";
            if (rssi >= -70) return "signal_good.png";
            if (rssi >= -90) return "signal_weak.png";
            return "signal_none.png";
        }

        /// <summary>
        /// Codes 3, 5 and 8 share the disconnected look and 4 and 7 share the connected look, while
        /// 1, 6 and anything above 8 fall to the not-determined default.
        /// </summary>
        private void UpdateStatusText(byte status)
        {
            switch (status)
            {
                case 0:
                    StatusText = "Статус: включение Wi-Fi...";
                    StatusIcon = "status_connecting.png";
                    StatusBackgroundColor = "#FFF3E0";
                    StatusStrokeColor = "#FFA726";
                    break;

                case 2:
                    StatusText = "Статус: подключение к Wi-Fi сети...";
                    StatusIcon = "status_connecting.png";
                    StatusBackgroundColor = "#E3F2FD";
                    StatusStrokeColor = "#2196F3";
                    break;

                case 3:
                case 5:
                case 8:
                    StatusText = "Статус: отключен";
                    StatusIcon = "status_disconnected.png";
                    StatusBackgroundColor = "#FFEBEE";
                    StatusStrokeColor = "#F44336";
                    break;

                case 4:
                case 7:
                    StatusText = "Статус: соединен с WiFi-сетью";
                    StatusIcon = "status_connected.png";
                    StatusBackgroundColor = "#E8F5E9";
                    StatusStrokeColor = "#4CAF50";
                    break;

                default:
                    StatusText = "Статус: не определен";
                    StatusIcon = "status_unknown.png";
                    StatusBackgroundColor = "#F8F9FA";
                    StatusStrokeColor = "#E9ECEF";
                    break;
            }
        }

        private void ReadLog()
        {
            try
            {
                // Any exception is only logged, so it does not escape the main-thread callback.
                AppShell.dataManager.ReadLogWIFI();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка чтения лога Wi-Fi: {ex.Message}");
            }
        }

        public void AppendLogEntry(string logText)
        {
            // Safe to call from any thread as far as the UI goes, because all the work is posted
            // to the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!string.IsNullOrEmpty(logText))
                {
                    // Splitting on CR and LF, dropping blanks and trimming means "a\r\n\r\n b "
                    // adds "a" and "b".
                    foreach (var line in logText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            LogEntries.Add(line.Trim());
                            // Set inside the loop so it turns true as soon as the first line is
                            // added.
                            HasLogEntries = LogEntries.Count > 0;

                            // The 501st line pushes out the oldest one, which keeps the collection
                            // at 500.
                            if (LogEntries.Count > 500)
                            {
                                LogEntries.RemoveAt(0);
                            }
                        }
                    }

                    // Sent once per non-empty text after all lines are added, with this view model
                    // as the message, so the view can scroll to the newest line.
                    WeakReferenceMessenger.Default.Send(this, "ScrollLogToBottom");
                }
            });
        }

        /// <summary>
        /// Generated as ConnectCommand with no CanExecute, so the CanConnect check inside blocks
        /// calls while busy or while the module is already on.
        /// </summary>
        [RelayCommand]
        private void Connect()
        {
            if (CanConnect)
            {
                IsBusy = true;
                AppShell.dataManager.WIFIStartConnectToServer();
            }
        }

        [RelayCommand]
        private void Disconnect()
        {
            if (CanDisconnect)
            {
                IsBusy = true;
                AppShell.dataManager.WIFIStopConnectToServer();
            }
        }

        /// <summary>
        /// Resets the flag directly, because the add path only ever sets it from the count.
        /// </summary>
        [RelayCommand]
        private void ClearLog()
        {
            LogEntries.Clear();
            HasLogEntries = false;
        }

        /// <summary>
        /// Re-evaluated whenever IsModuleEnabled or IsBusy changes, through the notifications
        /// declared on those fields.
        /// </summary>
        public bool CanConnect => !IsBusy && !IsModuleEnabled;
        /// <summary>
        /// Offered only when the module is on and no command is pending.
        /// </summary>
        public bool CanDisconnect => !IsBusy && IsModuleEnabled;

        /// <summary>
        /// The class declares no IDisposable, so this runs only when a caller invokes it directly;
        /// it stops and releases the timer and drops both page registrations.
        /// </summary>
        public void Dispose()
        {
            _updateTimer?.Stop();
            _updateTimer?.Dispose();

            WeakReferenceMessenger.Default.Unregister<WIFIPage, string>(this, "PageAppearing");
            WeakReferenceMessenger.Default.Unregister<WIFIPage, string>(this, "PageDisappearing");
        }

        /// <summary>
        /// Used by UpdateStatus to turn the fixed IP buffer into display text.
        /// </summary>
        private readonly Converts _converts = new();
    }
}
