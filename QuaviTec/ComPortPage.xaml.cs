/*
 * Lets the user pick a serial port and speed, then opens a connection through the app's shared
 * port object. A dispatcher timer re-reads the system port list every second and rebuilds the port
 * picker only when the number of ports changes. It picks a port whose description contains
 * "Tordanex-03", or else the first one. Connecting stops the timer, which starts again if the port
 * fails to open or when the error callback runs.
 */
using RJCP.IO.Ports;

namespace QuaviTec;

public partial class ComPortPage : ContentPage
{
    public delegate void GetedErrorHandler(int Error);
    public GetedErrorHandler GetedError;

    private IDispatcherTimer timer;
    private PortDescription[] PortsList;

    public ComPortPage()
	{
		InitializeComponent();

        Interface_Picker.SelectedIndex = 0;

        UpdateListPorts();
        
        // The timer is created on the page's dispatcher, so each tick and the picker updates it
        // makes run on that dispatcher.
        timer = this.Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(1000);
        timer.Tick += (s, e) => UpdateListPorts();
        timer.Start();
    }

    private void UpdateListPorts()
    {
        // Получаем список описаний всех доступных COM-портов
        PortDescription[] ports = SerialPortStream.GetPortDescriptions();

        // Only the count is compared, so replacing one port with another between ticks leaves the
        // list as it is.
        if (ComPort_Picker.ItemsSource == null || ComPort_Picker.ItemsSource.Count != ports.Count())
        {
            // PortsList and the picker's ItemsSource are the same array, so SelectedIndex indexes
            // PortsList directly.
            PortsList = ports;
            ComPort_Picker.SelectedItem = null;
            ComPort_Picker.ItemsSource = ports;

            if (ports.Count() > 0)
            {
                foreach (PortDescription item in ports)
                {
                    if (item.Description.Contains("Tordanex-03"))
                    {
                        ComPort_Picker.SelectedItem = item;
                        ComPort_Picker.IsEnabled = true;
                        return;
                    }
                }

                ComPort_Picker.SelectedItem = ports[0];
                ComPort_Picker.IsEnabled = true;
            }
            else
            {
                // With no ports the picker is disabled, and the connect handler's index check then
                // returns early.
                ComPort_Picker.IsEnabled = false;
            }
        }
    }

    private async void ConnectOnComPort_Clicked(object sender, EventArgs e)
    {
        if (ComPort_Picker.SelectedIndex < 0 || PortsList == null || ComPort_Picker.SelectedIndex >= PortsList.Length)
            return;

        // Stopped so the picker is not rebuilt and its selection reset while the connection
        // attempt is in progress.
        timer.Stop();

        string comPort = PortsList[ComPort_Picker.SelectedIndex].Port; // Получаем выбранный COM-порт
        // Convert.ToInt32 throws if the selected speed item is not numeric text.
        int speed = Convert.ToInt32(Speed_Picker.SelectedItem.ToString()); // Получаем выбранную скорость

        CancellationTokenSource cancellation = App.app.CreateFormContent(this, "Подключение к " + comPort); // Создаем форму подключения и задаем текст
        App.connectionContent.SetButtonText("Отмена"); // Устанавливаем текст на кнопке

        // ConnectError is passed as the callback through which the port reports later errors.
        if (App.ComPort.OpenPort(comPort, speed, cancellation, ConnectError)) // Пытаемся открыть выбранный COM-порт
        {
            // Соединение установлено
            App.connectionContent.SetMessage("Соединение установлено");

            await App.dataManager.OnConnect(DataManager.connectInterface.ComPort);
        }
        else
        {
            // Не удалось открыть COM-порт
            App.connectionContent.SetMessage("Невозможно открыть порт " + comPort);
            App.connectionContent.SetButtonText("OK");
            timer.Start();
        }
    }

    /// <summary>
    /// Обработка ошибки соединения
    /// </summary>
    /// <param name="Error"></param>
    private void ConnectError(int Error)
    {
        // The port list is refreshed again once the connection has ended.
        Dispatcher.Dispatch(timer.Start);
        // -2 (cancelled by the user) shows nothing. -1 (connection lost) updates the connection
        // form and notifies the app. Other codes only restart the timer.
        switch (Error)
        {
            case -2:
                {
                    // Соединение отменено пользователем
                    break;
                }
            case -1:
                {
                    // Соединение прервалось
                    if (App.connectionContent != null)
                    {
                        App.connectionContent.SetMessage("Соединение прервано");
                        App.connectionContent.SetButtonText("OK");
                    }

                    App.app.GetErrorConnect();

                    break;

                }
        }
    }
    /// <summary>
    /// Отмена или сброс соединения
    /// </summary>
    private void CancelConnect()
    {
        App.ComPort.ClosePort();
    }

    private void Interface_Picker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (Interface_Picker.SelectedIndex == 0)
        {
            // The first interface fixes the speed at the fifth list entry and locks the picker.
            Speed_Picker.SelectedIndex = 4;
            Speed_Picker.IsEnabled = false;
        }
        else
        {
            Speed_Picker.IsEnabled = true;
        }
    }
}
