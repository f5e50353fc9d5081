using System.Net;
using System.Net.Sockets;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Xunit;

/// <summary>
/// The Plugin.BLE stand-in's adapter (AXIOMA_BLE_DEVICE="HOST:PORT;NAME"): a device on a TcpListener
/// in the test is found, connected and spoken to as over Bluetooth.
/// </summary>
public class BleStandInTests
{
    [Fact]
    public async Task IndicationsComeInPiecesOfMtuLessThreeAndWritesReachTheDevice()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var adapter = TcpAdapter.FromSetting("127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ";Tordanex03-test");
        IDevice device = null;
        adapter.DeviceAdvertised += (s, e) => device = e.Device;
        var lost = new TaskCompletionSource();
        adapter.DeviceConnectionLost += (s, e) => lost.TrySetResult();
        adapter.ScanTimeout = 0;
        await adapter.StartScanningForDevicesAsync();
        Assert.Equal("Tordanex03-test", device.Name);

        // The client side can connect before `AcceptTcpClient` runs because the listener queues
        // the pending connection.
        await adapter.ConnectToDeviceAsync(device);
        using var server = listener.AcceptTcpClient();
        var service = (await device.GetServicesAsync()).Single();
        Assert.Equal(Guid.Parse("6e400001-b5a3-f393-e0a9-e50e24dcca9e"), service.Id);
        var characteristics = await service.GetCharacteristicsAsync();
        var tx = characteristics.Single(c => c.Uuid == "6e400003-b5a3-f393-e0a9-e50e24dcca9e");
        var rx = characteristics.Single(c => c.Uuid == "6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        Assert.Equal(Plugin.BLE.Abstractions.CharacteristicPropertyType.Indicate, tx.Properties);
        Assert.Equal(Plugin.BLE.Abstractions.CharacteristicPropertyType.Write, rx.Properties);

        var pieces = new List<byte[]>();
        // The handler may run on another thread, so it takes a lock before adding to the list.
        tx.ValueUpdated += (s, e) => { lock (pieces) pieces.Add(e.Characteristic.Value); };
        await tx.StartUpdatesAsync();

        Assert.Equal(0, await rx.WriteAsync(new byte[] { 1, 2, 3 }));
        var written = new byte[3];
        // `ReadExactly` blocks until all three bytes arrive, which shows a write reaches the
        // device as the same raw bytes.
        server.GetStream().ReadExactly(written);
        Assert.Equal(new byte[] { 1, 2, 3 }, written);

        // The bytes 0 to 49 are all different, so joining the pieces proves both their order and
        // their contents.
        byte[] sent = Enumerable.Range(0, 50).Select(i => (byte)i).ToArray();
        server.GetStream().Write(sent);
        await Until(() => pieces.Sum(p => p.Length) == 50);
        Assert.All(pieces, p => Assert.True(p.Length <= 20));
        Assert.Equal(sent, pieces.SelectMany(p => p).ToArray());

        // With an MTU of 30, each piece holds at most 27 bytes, so the 50 bytes need at least two
        // pieces (for example 27 and 23).
        Assert.Equal(30, await device.RequestMtuAsync(30));
        pieces.Clear();
        server.GetStream().Write(sent);
        await Until(() => pieces.Sum(p => p.Length) == 50);
        Assert.All(pieces, p => Assert.True(p.Length <= 27));
        Assert.Equal(sent, pieces.SelectMany(p => p).ToArray());

        // Closing the device side must raise `DeviceConnectionLost`; `WaitAsync` throws if that
        // takes longer than five seconds.
        server.Close();
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(5));
        listener.Stop();
    }

    [Fact]
    public void BluetoothTabFindsConnectsAndIdentifiesTheDevice()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // `Serve` adds to this list under a lock on the list itself, so the final check reads it
        // under the same lock.
        var commands = new List<ushort>();
        var serving = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            FramedDevice.Serve(client.GetStream(), client.GetStream(), commands);
        });
        string screens;
        // The adapter is read from this setting, so the configurator finds the listener instead of
        // a real radio.
        Environment.SetEnvironmentVariable(TcpAdapter.SettingName, "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + ";Tordanex03-test");
        try
        {
            screens = FramedDevice.RunHost("tab Bluetooth\ntab COM порт\ntab Bluetooth\nclick FindDeviceButton\nclick #1 Подключить\nwait 2\nclick OK\nquit\n");
        }
        finally
        {
            Environment.SetEnvironmentVariable(TcpAdapter.SettingName, null);
            listener.Stop();
        }

        string found = FramedDevice.After(screens, "tab Bluetooth");
        Assert.Contains("#1 Tordanex03-test | Сигнал: | -50 | dBm | (Подключить)", found);
        // Text after the list header must not contain `disabled`, so the connect button in the
        // device's row can be clicked.
        Assert.DoesNotContain("disabled", found.Split("list BluetoothListView")[1]);
        // Back on the same page after another tab, a new search lists the device again.
        Assert.Contains("#1 Tordanex03-test | Сигнал:", FramedDevice.After(screens, "click FindDeviceButton"));
        // Command 1's 600-byte answer came back in pieces that Protocol joined, so command 2 followed.
        lock (commands)
            Assert.Equal(new ushort[] { 1, 2 }, commands);
        Assert.Contains("Версия ПО тепловычислителя (v3.2) не поддерживается", FramedDevice.After(screens, "wait 2"));
    }

    static async Task Until(Func<bool> done)
    {
        // Polls at most 100 times, 50 ms apart (about five seconds), then returns without failing;
        // the assertions that follow catch a timeout.
        for (int i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
    }
}
