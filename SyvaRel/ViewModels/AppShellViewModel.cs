/*
 * Shows the device's clock in the shell header by keeping a local copy of the last time the device
 * gave and advancing it by one second on a timer. StartClock turns the device's year-from-2000
 * fields into a DateTime, then on the main thread shows it and starts the timer if none exists
 * yet.
 */
namespace SyvaRel.ViewModels
{
    /// <summary>
    /// The shell's header and time bar: the module's version and the device's clock, which runs on
    /// from the time the device last gave (StartClock).
    /// </summary>
    public class AppShellViewModel : BaseViewModel
    {
        private string versionProgram;
        public string VersionProgram
        {
            get => versionProgram;
            set => SetProperty(ref versionProgram, value);
        }

        private string timeInDevice;
        public string TimeInDevice
        {
            get => timeInDevice;
            set => SetProperty(ref timeInDevice, value);
        }

        private string dateInDevice;
        public string DateInDevice
        {
            get => dateInDevice;
            set => SetProperty(ref dateInDevice, value);
        }

        private DateTime deviceTime;
        private IDispatcherTimer clock;

        public void StartClock(Structures.datetime DeviceDateTime)
        {
            try
            {
                deviceTime = new DateTime(DeviceDateTime.Year + 2000, DeviceDateTime.Month, DeviceDateTime.Day,
                                          DeviceDateTime.Hour, DeviceDateTime.Minute, DeviceDateTime.Second);
            }
            catch (ArgumentOutOfRangeException)
            {
                // A date the device gives that cannot exist, such as month 0 or day 32, leaves the
                // shown time and any running timer unchanged.
                return;
            }
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ShowClock();
                // The timer is made only on the first call; later calls just replace deviceTime,
                // which the running tick keeps advancing.
                if (clock == null)
                {
                    clock = Application.Current.Dispatcher.CreateTimer();
                    clock.Interval = TimeSpan.FromSeconds(1);
                    // DateTime carries the rollover, so 31.12.2024 23:59:59 ticks to 01.01.2025
                    // 00:00:00 and the date updates too.
                    clock.Tick += (s, e) => { deviceTime = deviceTime.AddSeconds(1); ShowClock(); };
                    clock.Start();
                }
            });
        }

        private void ShowClock()
        {
            TimeInDevice = deviceTime.ToString("HH:mm:ss");
            DateInDevice = deviceTime.ToString("dd.MM.yyyy");
        }
    }
}
