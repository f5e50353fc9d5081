/*
 * A MAUI page that works as a TCP client. The connect button checks the port and calls
 * ConnectAsync, which opens a TcpClient with a five-second limit, starts a background read loop
 * and notifies App.dataManager. The loop passes incoming bytes to App.protocolData and hands each
 * whole packet to DataReceiveManager, with SendData as the way to reply. Disconnect cancels the
 * loop and clears the shared _client, _stream, _cts and _isConnected fields.
 */
using Microsoft.Maui.Controls;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaviTec;

public partial class TCPIPclientPage : ContentPage
{
    private TcpClient _client;
    private NetworkStream _stream;
    private CancellationTokenSource _cts;
    /// <summary>
    /// Becomes true only after the connect completes and the stream exists, and it makes a second
    /// ConnectAsync return at once.
    /// </summary>
    private bool _isConnected = false;
    public bool IsConnected => _isConnected;

    public event Action<string> MessageReceived;
    public TCPIPclientPage()
    {
        InitializeComponent();
        // Stores this page in a static field on App, so other code can reach the connection.
        App.tcpIPclientPage = this;
        MessageReceived += TCPIPclientPage_MessageReceived;
    }
    private async void ConnectOnTCPIP_Clicked(object sender, EventArgs e)
    {
        _cts = App.app.CreateFormContent(this, "Подключение к " + IP_Entry.Text + ":" + PORT_Entry.Text);
        App.connectionContent.SetButtonText("Отмена");
        // If the port is not a number, the dialog shows an error, its button becomes OK and no
        // connection is tried.
        if (!int.TryParse(PORT_Entry.Text, out var port))
        {
            App.connectionContent.SetMessage("Неверный номер порта.");
            App.connectionContent.SetButtonText("ОК");
            return;
        }
        await ConnectAsync(IP_Entry.Text, port);

    }
    public async Task ConnectAsync(string ip, int port)
    {
        if (_isConnected)
            return;
        try
        {
            _client = new TcpClient();

            // ConnectAsync makes its own token source, which replaces the one the click handler
            // got from CreateFormContent.
            _cts = new CancellationTokenSource();

            var connectTask = _client.ConnectAsync(ip, port);
            // The connect races a 5000 ms delay, so a host that never answers gives a timeout
            // message after 5 s, and Disconnect then closes the unfinished client.
            var completedTask = await Task.WhenAny(connectTask,Task.Delay(5000));
            if (completedTask != connectTask)
            {
                App.connectionContent.SetMessage("Превышено время ожидания подключения.");
                App.connectionContent.SetButtonText("ОК");
                Disconnect();
                return;
            }
            // Awaiting the finished task again throws any connect error into the catch below.
            await connectTask;

            _stream = _client.GetStream();
            _isConnected = true;
            App.connectionContent.SetMessage("Соединение установлено");
           // The read loop is not awaited and handles its own errors.
           _ = ReadLoopAsync(_cts.Token);
            await App.dataManager.OnConnect(DataManager.connectInterface.TcpIpClient);

        }
        catch (Exception ex)
        {
            Disconnect();
            App.connectionContent.SetMessage($"Ошибка подключения: {ex.Message}");
            App.connectionContent.SetButtonText("ОК");


        }
    }
    private async Task ReadLoopAsync(CancellationToken token)
    {
        if (_stream == null)
            return;
        var buffer = new byte[1024];
        try
        {
            // The loop stops on cancellation or when _client is cleared or no longer connected.
            while (!token.IsCancellationRequested && _client?.Connected == true)
            {
                var bytesRead = await _stream.ReadAsync(buffer, 0, buffer.Length, token);
                // A read of zero bytes means the peer closed the connection.
                if (bytesRead == 0)
                {
                    // Соединение закрыто
                    Disconnect();
                    return;
                }
                // One read may hold several packets: they are taken until Protocol has no whole one.
                for (var packet = App.protocolData.PripareDataForRead(buffer, bytesRead, out int status); status != 0;
                     packet = App.protocolData.PripareDataForRead(buffer, 0, out status))
                    if (status == 1)
                        await App.dataManager.DataReceiveManager(SendData, packet.Command, packet.Option1, packet.Option2, packet.Option3, packet.Option4, packet.Data);

            }
        }
        catch (OperationCanceledException)
        {
            // нормальное завершение
        }
        catch (Exception)
        {
            // Any other read error is treated as a lost connection.
            Disconnect();
        }
    }

    private void TCPIPclientPage_MessageReceived(string Message)
    {
    }
    public void Disconnect()
    {
        // Cancel comes first so that a pending ReadAsync ends with OperationCanceledException. The
        // null checks let this run again after the fields are cleared.
        _cts?.Cancel();
        _stream?.Close();
        _client?.Close();
        _stream = null;
        _client = null;
        _isConnected = false;
    }

    public void Dispose()
    {
        Disconnect();
        _cts?.Dispose();
    }
    /// <summary>
    /// Always returns 0, even if nothing was written.
    /// </summary>
    public async Task<int> SendData(byte[] Data, ushort Command, byte Option1, byte Option2, byte Option3, byte Option4)
    {
        // Written on the main thread as the other links do; after Disconnect (also on the main
        // thread) there is no stream and nothing is sent.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var packet = App.protocolData.PripareDataForSend(Data, Command, Option1, Option2, Option3, Option4);
            if (_stream != null)
                await _stream.WriteAsync(packet, 0, packet.Length);
        });
        return 0;
    }
    /// <summary>
    /// Writes plain UTF-8 text with no protocol framing. If the write fails, it disconnects and
    /// throws again with the original message.
    /// </summary>
    public async Task SendAsync(string message)
    {
        if (!_isConnected || _stream == null)
            throw new InvalidOperationException("Нет подключения.");
        try
        {
            var data = Encoding.UTF8.GetBytes(message);
            await _stream.WriteAsync(data, 0, data.Length);
        }
        catch (Exception ex)
        {
            Disconnect();
            throw new Exception($"Ошибка отправки: {ex.Message}");
        }

    }

    private void CancelConnect()
    {
    }
}
