using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;

namespace QuaviTec
{
    public class ComPortClass
    {
        SerialPort serialPort;
        public Thread ComPortThread;
        private CancellationTokenSource cancellationTokenSource;
        private ComPortPage.GetedErrorHandler ComPortError;
        private App.SendDataEventHandler SendDataEventHandler;
        public ComPortClass()
        {
            serialPort = new SerialPort();
            serialPort.Parity = Parity.None;
            serialPort.DataBits = 8;
            serialPort.StopBits = StopBits.One;
            serialPort.Handshake = Handshake.None;
            serialPort.RtsEnable = true;
            serialPort.DtrEnable = true;
            serialPort.WriteTimeout = -1;
            serialPort.ReadTimeout = -1; // Task ReadAsync - cancel
            serialPort.ReadBufferSize = 4096;
            serialPort.WriteBufferSize = 4096;
            // Handler given to the data manager so replies go back through this port.
            SendDataEventHandler = SendData;
        }
        public void ClosePort()
        {
            // The read loop's token is cancelled first, so a read that fails because the port was
            // closed here is not taken for a dropped line.
            cancellationTokenSource?.Cancel();
            try
            {
                serialPort.Close();
            }
            catch { }
        }
        public bool OpenPort(string ComPortName, int BaudRate, CancellationTokenSource cancellationTokenSource_in,
            ComPortPage.GetedErrorHandler ComPortError_in)
        {
            // Closing first lets the same instance be reopened with a new name and speed,
            // since those cannot change while open.
            ClosePort();
            cancellationTokenSource = cancellationTokenSource_in;
            ComPortError = ComPortError_in;
            try
            {
                serialPort.PortName = ComPortName;
                serialPort.BaudRate = BaudRate;
                serialPort.Open();
                ComPortThread = new Thread(ComPortComm);
                ComPortThread.Start();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only -1 and -2 close the port and are passed to the page handler; other codes do
        /// nothing.
        /// </summary>
        private void GetedError(int Error)
        {
            switch (Error)
            {
                default:
                    break;
                case -2:
                    ClosePort();
                    ComPortError(-2);
                    break;
                case -1:
                    ClosePort();
                    ComPortError(-1);
                    break;
            }
        }
        /// <summary>
        /// Runs on the thread started by OpenPort, but after the first await it continues on pool
        /// threads, so the thread ends early and is not a handle on the loop's lifetime.
        /// </summary>
        public async void ComPortComm()
        {
            byte[] DataReadArray = new byte[4096];
            int RealCountRead = 0;
            CancellationTokenSource cancellation = cancellationTokenSource;
            while (true)
            {
                try
                {
                    // The read blocks until bytes arrive or the token is cancelled; with
                    // ReadTimeout -1 cancellation is the only way to end a quiet wait. A cancelled
                    // read (the user's cancel, or ClosePort) closes the port and is reported as -2,
                    // which the page does not show.
                    RealCountRead = await serialPort.BaseStream.ReadAsync(DataReadArray, 0, DataReadArray.Length, cancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A failure without the cancel is the line dropping: on Linux a line that goes
                    // away (an adapter pulled out) fails the read instead of ending it with zero bytes.
                    GetedError(cancellation.IsCancellationRequested ? -2 : -1);
                    break;
                }
                if (cancellationTokenSource.IsCancellationRequested)
                {
                    GetedError(-2);
                    break;
                }
                // A read of zero bytes means the stream has ended, so it is treated as connection
                // loss and reported as -1.
                if (RealCountRead <= 0)
                {
                    GetedError(-1);
                    break;
                }
                // Status 1 means a complete packet was assembled; statuses 0 and 2 and any other
                // value are ignored and reading goes on.
                Protocol.DataPacketStruct DataPacket = App.protocolData.PripareDataForRead(DataReadArray, RealCountRead, out int PrepareStatus);
                switch (PrepareStatus)
                {
                    default:
                        break;
                    case 0:
                        break;
                    case 1:
                        // Check command
                        await App.dataManager.DataReceiveManager(SendDataEventHandler,
                                                                         DataPacket.Command,
                                                                         DataPacket.Option1,
                                                                         DataPacket.Option2,
                                                                         DataPacket.Option3,
                                                                         DataPacket.Option4,
                                                                         DataPacket.Data);
                        break;
                    case 2:
                        break;
                }
            }
        }
        public async Task<Int32> SendData(byte[] Data, UInt16 Command, byte Option1, byte Option2, byte Option3, byte Option4)
        {
            // The frame is built and written on the main thread; the returned value is always 0
            // whatever the write does.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var DataToSend = App.protocolData.PripareDataForSend(Data, Command, Option1, Option2, Option3, Option4);
                await serialPort.BaseStream.WriteAsync(DataToSend);
            });
            return 0;
        }
    }
}
