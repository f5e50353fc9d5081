using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using QuaviTeclibrary;

namespace QuaviTec
{
    /// <summary>
    /// Waits on a port for the heat computer to connect and then exchanges packets with it as
    /// ComPortClass does over a serial port. One client is served: listening stops once it is
    /// accepted.
    /// </summary>
    public class TCPIPserverClass
    {
        TcpListener Listener;
        TcpClient Client;
        NetworkStream ClientStream;
        private CancellationTokenSource cancellationTokenSource;
        private Action<ClientConnection> ClientConnected;
        private Action<ClientConnection> ClientDisconnected;
        private App.SendDataEventHandler SendDataEventHandler;

        public TCPIPserverClass(Action<ClientConnection> ClientConnected_in, Action<ClientConnection> ClientDisconnected_in)
        {
            ClientConnected = ClientConnected_in;
            ClientDisconnected = ClientDisconnected_in;
            // Handler given to the data manager so replies go back through this client.
            SendDataEventHandler = SendData;
        }

        /// <summary>
        /// Listens on port on every address. The connect and disconnect callbacks run on the main
        /// thread. A wait stopped by CancelWait or DisconnectAndStopWait ends without a callback.
        /// </summary>
        public async Task StartServerAsync(int port)
        {
            cancellationTokenSource = new CancellationTokenSource();
            Listener = new TcpListener(IPAddress.Any, port);
            Listener.Start();
            try
            {
                Client = await Listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }
            Listener.Stop();
            ClientStream = Client.GetStream();
            ClientConnection connection = new ClientConnection { IPAddress = ((IPEndPoint)Client.Client.RemoteEndPoint).Address.ToString() };
            MainThread.BeginInvokeOnMainThread(() => ClientConnected(connection));
            await ClientComm(connection, cancellationTokenSource.Token);
        }

        private async Task ClientComm(ClientConnection connection, CancellationToken token)
        {
            byte[] DataReadArray = new byte[4096];
            int RealCountRead = 0;
            while (true)
            {
                try
                {
                    RealCountRead = await ClientStream.ReadAsync(DataReadArray, 0, DataReadArray.Length, token).ConfigureAwait(false);
                }
                catch
                {
                    // A reset from the client ends the link like a close does.
                    RealCountRead = 0;
                }
                // Closed from this side (DisconnectAndStopWait): nobody is told.
                if (token.IsCancellationRequested)
                {
                    break;
                }
                // A read of zero bytes means the client closed the connection.
                if (RealCountRead <= 0)
                {
                    MainThread.BeginInvokeOnMainThread(() => ClientDisconnected(connection));
                    break;
                }
                // Status 1 means a complete packet was assembled; one read may hold several, so
                // the packets kept by Protocol are taken until it has no whole one (status 0).
                Protocol.DataPacketStruct DataPacket = App.protocolData.PripareDataForRead(DataReadArray, RealCountRead, out int PrepareStatus);
                for (; PrepareStatus != 0; DataPacket = App.protocolData.PripareDataForRead(DataReadArray, 0, out PrepareStatus))
                {
                    if (PrepareStatus != 1)
                        continue;
                    await App.dataManager.DataReceiveManager(SendDataEventHandler,
                                                             DataPacket.Command,
                                                             DataPacket.Option1,
                                                             DataPacket.Option2,
                                                             DataPacket.Option3,
                                                             DataPacket.Option4,
                                                             DataPacket.Data);
                }
            }
        }

        /// <summary>
        /// Stops waiting for a client; StartServerAsync then ends.
        /// </summary>
        public void CancelWait()
        {
            Listener?.Stop();
        }

        public void DisconnectAndStopWait()
        {
            cancellationTokenSource?.Cancel();
            Listener?.Stop();
            Client?.Close();
        }

        public async Task<Int32> SendData(byte[] Data, UInt16 Command, byte Option1, byte Option2, byte Option3, byte Option4)
        {
            // As in ComPortClass, the frame is built and written on the main thread and 0 is
            // returned; a failed write throws. A request made by an answer still on its way when
            // DisconnectAndStopWait (also on the main thread) closed the link is not sent.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (cancellationTokenSource.IsCancellationRequested)
                    return;
                var DataToSend = App.protocolData.PripareDataForSend(Data, Command, Option1, Option2, Option3, Option4);
                await ClientStream.WriteAsync(DataToSend);
            });
            return 0;
        }
    }
}
