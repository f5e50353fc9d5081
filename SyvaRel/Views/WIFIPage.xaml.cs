using CommunityToolkit.Mvvm.Messaging;
using SyvaRel.ViewModels;

namespace SyvaRel.Views
{
    /// <summary>
    /// The Wi-Fi terminal. Its WIFIViewModel polls the status (110, then the log 111) while the
    /// page is shown; DataManager hands the replies to the model through this page.
    /// </summary>
    public partial class WIFIPage : ContentPage
    {
        readonly WIFIViewModel viewModel = new WIFIViewModel();

        public WIFIPage()
        {
            InitializeComponent();
            BindingContext = viewModel;
            AppShell.wifiPage = this;
            // The model asks for this after adding log lines.
            WeakReferenceMessenger.Default.Register<WIFIViewModel, string>(this, "ScrollLogToBottom", (r, m) =>
            {
                if (viewModel.LogEntries.Count > 0)
                {
                    LogCollectionView.ScrollTo(viewModel.LogEntries.Count - 1, position: ScrollToPosition.End);
                }
            });
        }

        // The model's timer runs only between these two messages.
        protected override void OnAppearing()
        {
            base.OnAppearing();
            WeakReferenceMessenger.Default.Send(this, "PageAppearing");
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            WeakReferenceMessenger.Default.Send(this, "PageDisappearing");
        }

        public void ShowWIFIStatus()
        {
            MainThread.BeginInvokeOnMainThread(viewModel.UpdateStatus);
        }

        public void ShowTerminalLog(string LogText)
        {
            viewModel.AppendLogEntry(LogText);
        }

        /// <summary>
        /// DataManager calls this after each log, connect and disconnect reply, so polling goes on.
        /// </summary>
        public void StartTimer()
        {
            MainThread.BeginInvokeOnMainThread(viewModel.StartTimer);
        }
    }
}
