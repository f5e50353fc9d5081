/*
 * Scripts the configurator against a separately started device process and checks the page dumps
 * for algorithms, cold-water parameters, computer options and sensors. Run has that process
 * connect to the configurator's TCP server, runs the test's commands and kills the process at the
 * end. Because the commands receive the port, a test can disconnect and send Connect again to
 * reach the same process, then read back its kept values on a repeated tab. Tests that never
 * reconnect use DeviceLinkTests.RunWithDevice instead. Screen selects a command's screen by
 * zero-based occurrence, so every index follows the order of the command list.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// The settings pages (algorithms, cold-water parameters, computer options, sensors) against the
/// device stand-in, which keeps what they write for the life of its process: a saved value must be
/// shown again after the configurator disconnects and the same device connects anew.
/// </summary>
public class SettingsPagesTests
{
    /// <summary>The screen drawn after the given command (its first time, or its time number which + 1).</summary>
    static string Screen(string screens, string command, int which = 0)
    {
        // Splitting on the echo line puts the text before the first echo at index 0 and the text
        // after the k-th echo at index k, so which = 1 selects the second occurrence. Unlike a
        // search by index, the result leaves out the echo line itself.
        string[] after = screens.Split("> " + command + "\n");
        Assert.True(after.Length > which + 1, "no screen after " + command);
        string screen = after[which + 1];
        // Cut at the next echoed command, or keep the rest of the text for the last screen.
        int end = screen.IndexOf("\n> ", StringComparison.Ordinal);
        return end < 0 ? screen : screen[..end];
    }

    /// <summary>The commands that wait on the TCP/IP server tab for the device and its info chain.</summary>
    static string[] Connect(int port) => new[] { "tab TCP/IP сервер", "set PORT_Entry " + port, "click WaitConnectButton", "wait 12" };

    /// <summary>
    /// As DeviceLinkTests.RunWithDevice, but the commands know the port (so they can disconnect and
    /// wait for the same device again).
    /// </summary>
    static string Run(string deviceData, Func<int, string[]> commands)
    {
        // These static fields are cleared before each run, so the host starts with no module or
        // connection left over from an earlier test in the same process.
        QuaviTec.App.ModuleClass = null;
        QuaviTec.App.connectionContent = null;
        int port = DeviceLinkTests.FreePort();
        // The device process is told to connect to this local port, on which the Connect commands
        // make the configurator wait.
        using var process = DeviceLinkTests.StartDevice(deviceData, "--connect", "127.0.0.1:" + port);
        try
        {
            var screens = new StringWriter();
            // The script is the Connect commands, then show, then the test's own commands, then
            // quit, one per line.
            MauiHost.Host.Run(QuaviTec.MauiProgram.CreateMauiApp,
                new StringReader(string.Join("\n", Connect(port).Append("show").Concat(commands(port)).Append("quit"))), screens);
            return screens.ToString();
        }
        finally
        {
            // Killed in finally so the device process does not outlive a failing test.
            process.Kill();
        }
    }

    [Fact]
    public void AlgoritmsPage_AddedTwoChannelSubsystemShowsOnThePagesAndDeletingRemovesIt()
    {
        string screens = DeviceLinkTests.RunWithDevice(null,
            "tab Алгоритмы учета ТЭ", "click Добавить подсистему", "set AlgoritmNameTextBox Котельная",
            "pick AlgoritmCountChenalsBox #2", "pick AlgoritmQComboBox3 #2", "click AddButton", "wait 2",
            "tab Текущие показания", "tab Датчики", "tab Алгоритмы учета ТЭ", "click Удалить последнюю", "wait 2",
            "tab Текущие показания", "tab Датчики", "click Отключиться от устройства");

        // The first "wait 2" comes after the add: the new subsystem is group 3 over channels 4 and
        // 5, and its mass and energy rows subtract channel 5 from channel 4.
        string added = Screen(screens, "wait 2");
        Assert.Contains("group: 3. Котельная", added);
        Assert.Contains("Каналы | 2 [t4, P4, V4] [t5, P5, V5]", added);
        Assert.Contains("Масса | dGm2 = M4 - M5", added);
        Assert.Contains("Энергия | Qb = Q4 - Q5", added);
        Assert.Contains("ГВС | Котельная", Screen(screens, "tab Текущие показания"));
        Assert.Contains("Переменная t5", Screen(screens, "tab Датчики"));

        // The second "wait 2" comes after deleting the last subsystem. Group 2 is last again, and
        // the other pages no longer show the deleted group or its channels.
        string deleted = Screen(screens, "wait 2", 1);
        Assert.DoesNotContain("Котельная", deleted);
        Assert.Contains("group: 2. ГВС", deleted);
        Assert.DoesNotContain("Котельная", Screen(screens, "tab Текущие показания", 1));
        Assert.DoesNotContain("Переменная t4", Screen(screens, "tab Датчики", 1));
    }

    [Fact]
    public void ParamColdWaterPage_HandSetValueIsReadBackAfterReconnecting()
    {
        string screens = Run(null, port => new[] { "tab Параметры хол. воды/подпитки", "set tx_summer_Entry 17.5",
            "set Px_winter_Entry 0.45", "set Px_summer_Entry 0,3", "pick switch_RasxodColdWater_Picker Исп. переменная",
            "pick Peremen_RasxodColdWater_Picker #1", "click Сохранить", "wait 2", "click Обновить", "wait 1", "click Отключиться от устройства" }
            .Concat(Connect(port)).Concat(new[] { "tab Параметры хол. воды/подпитки", "click Отключиться от устройства" }).ToArray());

        string saved = Screen(screens, "wait 2");
        Assert.DoesNotContain("-- Popup", saved);
        // The page reloaded from the device still offers and selects the saved flow variable.
        Assert.Contains("picker Peremen_RasxodColdWater_Picker: [= V4]", Screen(screens, "wait 1"));
        // The second visit to this tab comes after reconnecting, so it shows what the device sent
        // back.
        string again = Screen(screens, "tab Параметры хол. воды/подпитки", 1);
        Assert.Contains("entry tx_summer_Entry: \"17.5\"", again);
        Assert.Contains("entry Px_winter_Entry: \"0.45\"", again);
        // A comma is taken as the decimal mark whatever the culture.
        Assert.Contains("entry Px_summer_Entry: \"0.3\"", again);
    }

    [Fact]
    public void OptionsPage_EmptySsidIsRefusedAndServerAndAccessPointAreReadBackAfterReconnecting()
    {
        string screens = Run(null, port => new[] { "tab Настройки вычислителя", "set INF_IP_Entry 10.20.30.40",
            "pick switch_WiFi_modul_Picker Точка доступа", "pick WiFi_powermode_Picker #1", "pick WiFi_timeconnect_Picker 6",
            "set WiFi_ssid_Entry", "click Сохранить", "answer OK", "set WiFi_ssid_Entry BoilerAP", "click Сохранить", "wait 2",
            "click Отключиться от устройства" }
            .Concat(Connect(port)).Concat(new[] { "tab Настройки вычислителя", "click Отключиться от устройства" }).ToArray());

        // Screen takes the first click of Сохранить, which is the save with the emptied SSID
        // entry.
        Assert.Contains("-- Alert \"Ошибка\": Выберите корректное SSID", Screen(screens, "click Сохранить"));
        string again = Screen(screens, "tab Настройки вычислителя", 1);
        Assert.Contains("entry INF_IP_Entry: \"10.20.30.40\"", again);
        Assert.Contains("picker switch_WiFi_modul_Picker: Выключен | Клиент | [Точка доступа]", again);
        // With access-point mode read back, the time-connect picker is labelled as a channel, and
        // 6 is the selected entry among its neighbours.
        Assert.Contains("label timeconnect_chenal_label: Канал", again);
        Assert.Contains("| 5 | [6] | 7 |", again);
        Assert.Contains("entry WiFi_ssid_Entry: \"BoilerAP\"", again);
    }

    [Fact]
    public void DatchikiPages_HandSetTemperatureAndChangedLimitsAreReadBackAndAnOutOfRangeValueIsRefused()
    {
        string screens = Run(null, port => new[] { "tab Датчики", "pick #1.1 Задан вручную", "set #1.4 30,5",
            "click #1 Сохранить", "wait 2", "set #1.4 200", "click #1 Сохранить", "wait 2",
            "tab Давление", "set #2.2 1,2", "click #2 Сохранить", "wait 2",
            "tab Расход", "set #1.4 0,25", "click #1 Сохранить", "wait 2", "click Отключиться от устройства" }
            .Concat(Connect(port)).Concat(new[] { "tab Датчики", "tab Давление", "tab Расход", "click Отключиться от устройства" }).ToArray());

        // Right after the pick, before any save, the mode row is marked yellow, and typing 200
        // marks the value red.
        Assert.Contains("#1 Переменная t1 | Режим | Измеряется | [Задан вручную] | Не используется background yellow", Screen(screens, "pick #1.1 Задан вручную"));
        Assert.Contains("Значение, °C | \"200\" background red", Screen(screens, "set #1.4 200"));
        // The second "wait 2" comes after the save with 200, yet the field still shows 30.5.
        Assert.Contains("Значение, °C | \"30.5\" |", Screen(screens, "wait 2", 1));
        string again = Screen(screens, "tab Датчики", 1);
        Assert.Contains("#1 Переменная t1 | Режим | Измеряется | [Задан вручную] |", again);
        // Slicing before "#2 " restricts the check to the first sensor's block. The pressure check
        // slices from "#2 " onward to look only at the second block.
        Assert.Contains("Значение, °C | \"30.5\" |", again[..again.IndexOf("#2 ")]);
        string pressure = Screen(screens, "tab Давление", 1);
        Assert.Contains("Верхний предел Pmax, МПа | \"1.2\"", pressure[pressure.IndexOf("#2 ")..]);
        string flow = Screen(screens, "tab Расход", 1);
        Assert.Contains("Переходный расход, м³/ч | \"0.25\"", flow[..flow.IndexOf("#2 ")]);
    }

    [Fact]
    public void SavingToAWriteProtectedDeviceShowsTheProtectionAlert()
    {
        // The device is started with write protection turned on through its data argument.
        string screens = DeviceLinkTests.RunWithDevice("{ \"writeProtection\": true }",
            "tab Параметры хол. воды/подпитки", "set tx_summer_Entry 17.5", "click Сохранить", "wait 2", "answer OK",
            "tab Алгоритмы учета ТЭ", "click Удалить последнюю", "wait 1", "answer OK", "click Отключиться от устройства");

        string coldWater = Screen(screens, "wait 2");
        Assert.Contains("-- Alert \"Ошибка\": Установлена защита от записи!", coldWater);
        Assert.DoesNotContain("-- Popup", coldWater);
        // After the alert is dismissed, the entry shows 15, not the typed 17.5.
        Assert.Contains("entry tx_summer_Entry: \"15\"", Screen(screens, "answer OK"));
        Assert.Contains("Установлена защита от записи!", Screen(screens, "wait 1"));
        // The second "answer OK" comes after the refused delete, and group 2 is still listed.
        Assert.Contains("group: 2. ГВС", Screen(screens, "answer OK", 1));
    }
}
