/*
 * Page that lets the user start a TCP server on a chosen port and shows this machine's primary
 * IPv4 address and host name. The constructor stores the page and a new server in static fields on
 * App, handing the server two callbacks. The connect callback replaces the page content and
 * notifies the data manager. The disconnect callback alerts the user and closes the connection.
 */
using System.Net.Sockets;
using System.Net;
using QuaviTeclibrary;
using SyvaRel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Collections.Immutable;

#nullable enable
namespace QuaviTec;
public partial class TCPIPserverPage : ContentPage
{
    public TCPIPserverPage()
    {
        InitializeComponent();
        
        App.tcpIPserverPage = this;

        // Создаем сервер
        App.TCPIPserver = new TCPIPserverClass(
            HandleClientConnected,
            HandleClientDisconnected
        );

        // GetNetworkInfo is async void, so the constructor returns before the labels are filled.
        GetNetworkInfo();
    }
    private async void HandleClientConnected(ClientConnection connection)
    {
        App.app.CreateFormContent(this, "Подключен клиент: " + connection.IPAddress);
        App.connectionContent.SetButtonText("Отмена");
        await App.dataManager.OnConnect(DataManager.connectInterface.TcpIpServer);
    }
    private void HandleClientDisconnected(ClientConnection connection)
    {
        Shell.Current.DisplayAlert("Ошибка соединения", "Устройство отключилось", "OK");
        App.app.CloseConnectFromDevice();        
    }
    public async void GetNetworkInfo()
    {
        var info = await new NetworkInfoService().GetNetworkInfoAsync();

        LocalIP_Label.Text = info.PrimaryIPv4;
        NameHost_Label.Text = info.HostName;
    }

    private void WaitConnectButton_Clicked(object sender, EventArgs e)
    {
        int port = 0;

        try
        {
            // Non-numeric or out-of-range text throws here. Null text converts to 0, which the
            // check below then rejects.
            port = Convert.ToInt32(PORT_Entry.Text!);
        }
        catch
        {
            Shell.Current.DisplayAlert("Ошибка", "Введен некорректный порт", "OK");
            return;
        }

        // For example, "8080" passes, while "5" or an empty result of 0 is rejected.
        if (port < 12)
        {
            Shell.Current.DisplayAlert("Ошибка", "Порты ниже 12 не доступны", "OK");
            return;

        }
        // Disables the start button and port field so only cancel is available while waiting.
        CancelWaitButton.IsEnabled = true;
        WaitConnectButton.IsEnabled = false;
        PORT_Entry.IsEnabled = false;

        // Not awaited, so the click handler returns at once.
        App.TCPIPserver!.StartServerAsync(port);
    }
    private void CancelWaitButton_Clicked(object sender, EventArgs e)
    {
        // Restores the control states that were changed on start.
        App.TCPIPserver.CancelWait();

        WaitConnectButton.IsEnabled = true;        
        CancelWaitButton.IsEnabled = false;
        PORT_Entry.IsEnabled = true;
        
    }
}
