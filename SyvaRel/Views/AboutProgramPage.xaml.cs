using CommunityToolkit.Maui.Views;

namespace SyvaRel.Views
{
    /// <summary>
    /// The "О программе" popup of the time bar: the program's name and the module's version.
    /// </summary>
    public partial class AboutProgramPage : Popup
    {
        public AboutProgramPage()
        {
            InitializeComponent();

            BindingContext = AppShell.appShell.appShellViewModel;
        }

        private async void CloseButton_Clicked(object sender, EventArgs e)
        {
            await CloseAsync();
        }
    }
}
