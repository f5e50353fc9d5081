/*
 * Service page with confirmed actions on the device through AppShell.dataManager: clearing the
 * archive, resetting accumulated values, and setting the device clock from local time. Its binding
 * context is the app shell's view model, and the page registers itself in a static field of
 * AppShell.
 */
using SyvaRel.ViewModels;
using System.Threading;

namespace SyvaRel.Views
{
    public partial class ServicePage : ContentPage
    {
        public CancellationTokenSource tokenSource;
        public Task TaskuserDialogs;

        public ServicePage()
        {
            // Set before InitializeComponent, so the bindings declared in XAML already have their
            // source when they are created.
            this.BindingContext = AppShell.appShell.appShellViewModel;

            InitializeComponent();
            Title = "Сервисные функции";

            AppShell.servicePage = this;
        }

        private async void ClearArxivDeviceButton_Clicked(object sender, EventArgs e)
        {
            // The action runs only if the user answers "Да". Any other answer does nothing.
            if (await Shell.Current.DisplayAlert("Очистка архива", "Вы действительно хотите очистить архив?", "Да", "Нет"))
            {
                try
                {
                    // The device call runs on a pool thread so the UI stays responsive. An
                    // exception thrown inside comes back through the await into the catch and is
                    // shown as an alert.
                    await Task.Run(() =>
                    {
                        AppShell.dataManager.ClearArxivDevice();
                    });
                }
                catch (Exception ex)
                {
                    await Shell.Current.DisplayAlert("Ошибка", $"Не удалось очистить архив: {ex.Message}", "OK");
                }
            }
        }

        private async void ClearNacoplenPokazButton_Clicked(object sender, EventArgs e)
        {
            if (await Shell.Current.DisplayAlert("Сброс накопленных значений", "Вы действительно хотите сбросить накопленные значения?", "Да", "Нет"))
            {
                try
                {
                    // Same pattern as clearing the archive: the call runs off the UI thread and
                    // any failure is shown as an alert.
                    await Task.Run(() =>
                    {
                        AppShell.dataManager.ClearNacoplenPokaz();
                    });
                }
                catch (Exception ex)
                {
                    await Shell.Current.DisplayAlert("Ошибка", $"Не удалось провести сброс накопленных значений: {ex.Message}", "OK");
                }
            }
        }

        /// <summary>
        /// Sends local time to the device. The year is stored as an offset from 2000, so 2025
        /// becomes 25. DateTime.Now is read once, so all fields are of the same moment.
        /// </summary>
        private void SetDateTimeButton_Clicked(object sender, EventArgs e)
        {
            Structures.datetime datetime = default;
            DateTime now = DateTime.Now;
            datetime.Year = (byte)(now.Date.Year - 2000);
            datetime.Month = (byte)now.Month;
            datetime.Day = (byte)now.Day;
            datetime.Hour = (byte)now.Hour;
            datetime.Minute = (byte)now.Minute;
            datetime.Second = (byte)now.Second;
            
            // Called directly, without a try block or a confirmation prompt.
            AppShell.dataManager.SetDateTime(datetime);
        }
    }
}
