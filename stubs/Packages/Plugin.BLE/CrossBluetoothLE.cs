// Stand-in for the Plugin.BLE package: the entry point CrossBluetoothLE.Current and the Bluetooth
// object it hands out. This machine has no Bluetooth adapter, so Current reports none
// (IsAvailable false); a BluetoothLE built with an IAdapter reports that adapter as present and on.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE(null);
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
