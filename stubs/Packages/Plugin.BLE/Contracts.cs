// Stand-in for the Plugin.BLE package: the contracts (Plugin.BLE.Abstractions.Contracts), the
// characteristic property flags, the connection exception and the event arguments, as far as the
// launcher uses them. An adapter is any IAdapter implementation handed to BluetoothLE.
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions
{
    /// <summary>GATT characteristic property bits (Bluetooth Core specification values).</summary>
    [Flags]
    public enum CharacteristicPropertyType
    {
        Write = 0x08,
        Indicate = 0x20
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState { Unavailable, On }

    public enum ScanMode { LowPower }

    public interface IBluetoothLE
    {
        bool IsAvailable { get; }
        bool IsOn { get; }
        BluetoothState State { get; }
        event EventHandler StateChanged;
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        /// <summary>Scan length in milliseconds.</summary>
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        bool IsScanning { get; }
        event EventHandler<DeviceEventArgs> DeviceAdvertised;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionError;
        /// <summary>Completes when the scan has run ScanTimeout milliseconds or was stopped.</summary>
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        /// <summary>Throws DeviceConnectionException when the device cannot be connected.</summary>
        Task ConnectToDeviceAsync(IDevice device);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable
    {
        string Name { get; }
        int Rssi { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
        /// <summary>Returns the MTU the link settled on.</summary>
        Task<int> RequestMtuAsync(int requestValue);
    }

    public interface IService : IDisposable
    {
        Guid Id { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        string Uuid { get; }
        CharacteristicPropertyType Properties { get; }
        IService Service { get; }
        /// <summary>The last value read or indicated.</summary>
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync(CancellationToken cancellationToken = default);
        Task StopUpdatesAsync(CancellationToken cancellationToken = default);
        /// <summary>Returns 0 when the write succeeded, otherwise an error code.</summary>
        Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message) { }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}
