// Stand-in for the Plugin.BLE package: the entry point CrossBluetoothLE.Current and the Bluetooth
// object it hands out. This machine has no Bluetooth adapter: Current reports none (IsAvailable
// false) unless the setting AXIOMA_BLE_DEVICE="HOST:PORT;NAME" names a device stand-in to reach
// (TcpAdapter); a BluetoothLE built with an IAdapter reports that adapter as present and on.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        private static string setting;
        private static IBluetoothLE current;

        /// <summary>Made from the setting when first asked for, and again when the setting has changed.</summary>
        public static IBluetoothLE Current
        {
            get
            {
                string value = Environment.GetEnvironmentVariable(TcpAdapter.SettingName);
                if (current == null || value != setting)
                {
                    setting = value;
                    current = new BluetoothLE(TcpAdapter.FromSetting(value));
                }
                return current;
            }
        }
    }

    public class BluetoothLE : IBluetoothLE
    {
        public BluetoothLE(IAdapter adapter)
        {
            Adapter = adapter;
        }

        public IAdapter Adapter { get; }
        public bool IsAvailable => Adapter != null;
        public bool IsOn => Adapter != null;
        public BluetoothState State => Adapter != null ? BluetoothState.On : BluetoothState.Unavailable;

        // The adapter is fixed when the object is made, so the state never changes and no handler
        // is ever called.
        public event EventHandler StateChanged { add { } remove { } }
    }
}
