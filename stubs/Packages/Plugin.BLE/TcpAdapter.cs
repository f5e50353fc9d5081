// Stand-in for a Bluetooth LE adapter and the one device it can reach: the heat computer's Nordic
// UART service (6e400001-...), carried over TCP to the device stand-in (stubs/Device --listen PORT).
// The setting AXIOMA_BLE_DEVICE="HOST:PORT;NAME" says where the device stand-in listens and the name
// it advertises. A scan reports that device; connecting opens the TCP link; a write on 6e400002-...
// (Write) sends its bytes down the link; what comes back is indicated on 6e400003-... (Indicate) in
// pieces of at most MTU - 3 bytes, as an attribute value is; the link closing is the connection lost.
using System.Net.Sockets;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public class TcpAdapter : IAdapter
    {
        public const string SettingName = "AXIOMA_BLE_DEVICE";

        private readonly TcpDevice device;
        private CancellationTokenSource scan;

        public TcpAdapter(string host, int port, string name)
        {
            device = new TcpDevice(this, host, port, name);
        }

        /// <summary>The adapter the setting HOST:PORT;NAME describes, or null when there is none.</summary>
        public static TcpAdapter FromSetting(string setting)
        {
            if (string.IsNullOrEmpty(setting))
                return null;
            string[] parts = setting.Split(';', 2);
            int colon = parts[0].LastIndexOf(':');
            return new TcpAdapter(parts[0][..colon], int.Parse(parts[0][(colon + 1)..]), parts.Length > 1 ? parts[1] : "");
        }

        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; }
        public bool IsScanning => scan != null;

        public event EventHandler<DeviceEventArgs> DeviceAdvertised;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionError;

        public async Task StartScanningForDevicesAsync()
        {
            var thisScan = new CancellationTokenSource();
            scan = thisScan;
            DeviceAdvertised?.Invoke(this, new DeviceEventArgs { Device = device });
            try
            {
                await Task.Delay(ScanTimeout, thisScan.Token);
            }
            catch (TaskCanceledException) { }
            if (scan == thisScan)
                scan = null;
        }

        public Task StopScanningForDevicesAsync()
        {
            scan?.Cancel();
            scan = null;
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device)
        {
            try
            {
                await ((TcpDevice)device).Connect();
            }
            catch (SocketException e)
            {
                DeviceConnectionError?.Invoke(this, new DeviceErrorEventArgs { Device = device });
                throw new DeviceConnectionException(e.Message);
            }
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            ((TcpDevice)device).Close();
            DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        internal void OnConnectionLost(IDevice device) =>
            DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device });
    }

    public class TcpDevice : IDevice
    {
        /// <summary>The ATT MTU every link starts with.</summary>
        public const int DefaultMtu = 23;
        /// <summary>The largest ATT MTU (an attribute value is at most 512 bytes).</summary>
        public const int MaxMtu = 517;
        /// <summary>The stand-in has no radio: it reports the level of a device beside the computer.</summary>
        public const int NearbyRssi = -50;

        private readonly TcpAdapter adapter;
        private readonly string host;
        private readonly int port;
        private readonly NusService service;
        private TcpClient client;
        private int mtu = DefaultMtu;

        internal TcpDevice(TcpAdapter adapter, string host, int port, string name)
        {
            this.adapter = adapter;
            this.host = host;
            this.port = port;
            Name = name;
            service = new NusService(this);
        }

        public string Name { get; }
        public int Rssi => NearbyRssi;

        internal async Task Connect()
        {
            Close();
            var link = new TcpClient();
            await link.ConnectAsync(host, port);
            client = link;
            mtu = DefaultMtu;
            _ = Task.Run(() => Receive(link));
        }

        internal void Close()
        {
            var link = client;
            client = null;
            link?.Close();
        }

        /// <summary>Indicates what the link brings in MTU - 3 byte pieces until it closes.</summary>
        private void Receive(TcpClient link)
        {
            var buffer = new byte[4096];
            int count;
            try
            {
                while ((count = link.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int start = 0; start < count; start += mtu - 3)
                        service.Tx.Indicate(buffer[start..Math.Min(count, start + mtu - 3)]);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            // Closed here by Close (a disconnect) is no loss; the other end closing is.
            if (client == link)
            {
                client = null;
                link.Close();
                adapter.OnConnectionLost(this);
            }
        }

        internal int Write(byte[] data)
        {
            var link = client;
            if (link == null)
                return -1;
            try
            {
                link.GetStream().Write(data);
                return 0;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return -1;
            }
        }

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<IService>>(new IService[] { service });

        public Task<int> RequestMtuAsync(int requestValue)
        {
            // The device stand-in takes any size, so the link settles on the request within the
            // protocol's bounds.
            mtu = Math.Clamp(requestValue, DefaultMtu, MaxMtu);
            return Task.FromResult(mtu);
        }

        public void Dispose() => Close();

        /// <summary>The Nordic UART service: 6e400003 indicates the device's bytes, 6e400002 takes writes.</summary>
        private class NusService : IService
        {
            public NusService(TcpDevice device)
            {
                Device = device;
                Tx = new NusCharacteristic(this, "6e400003-b5a3-f393-e0a9-e50e24dcca9e", CharacteristicPropertyType.Indicate);
                Rx = new NusCharacteristic(this, "6e400002-b5a3-f393-e0a9-e50e24dcca9e", CharacteristicPropertyType.Write);
            }

            public Guid Id { get; } = Guid.Parse("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
            internal NusCharacteristic Tx { get; }
            internal NusCharacteristic Rx { get; }
            internal TcpDevice Device { get; }

            public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() =>
                Task.FromResult<IReadOnlyList<ICharacteristic>>(new ICharacteristic[] { Tx, Rx });

            // The service holds nothing of its own: the link belongs to the device.
            public void Dispose() => Tx.StopUpdatesAsync();
        }

        private class NusCharacteristic : ICharacteristic
        {
            private readonly NusService service;
            private bool updating;

            public NusCharacteristic(NusService service, string uuid, CharacteristicPropertyType properties)
            {
                this.service = service;
                Uuid = uuid;
                Properties = properties;
            }

            public string Uuid { get; }
            public CharacteristicPropertyType Properties { get; }
            public IService Service => service;
            public byte[] Value { get; private set; } = Array.Empty<byte>();
            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

            /// <summary>Takes a new value and, once updates were started, raises ValueUpdated.</summary>
            internal void Indicate(byte[] value)
            {
                Value = value;
                if (updating)
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }

            public Task StartUpdatesAsync(CancellationToken cancellationToken = default)
            {
                updating = true;
                return Task.CompletedTask;
            }

            public Task StopUpdatesAsync(CancellationToken cancellationToken = default)
            {
                updating = false;
                return Task.CompletedTask;
            }

            public Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default) =>
                Task.FromResult(service.Device.Write(data));
        }
    }
}
