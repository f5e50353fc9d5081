/*
 * Runs the configurator in this process with a scripted input reader and a string writer for its
 * output. In that output, every typed command appears as a line starting with "> ", followed by
 * the screen it produced. `After` cuts one such screen out of the output so each test can check
 * the login page's tabs, pickers and alerts.
 */
using Xunit;

/// <summary>
/// Starts the configurator through the desktop platform stand-in (stubs/MauiHost) in this process,
/// types commands into it and reads the screens it draws.
/// </summary>
public class HostTests
{
    static string RunHost(string commands)
    {
        var screens = new StringWriter();
        MauiHost.Host.Run(QuaviTec.MauiProgram.CreateMauiApp, new StringReader(commands), screens);
        return screens.ToString();
    }

    /// <summary>The screen drawn after the command, up to the next command.</summary>
    static string After(string screens, string command)
    {
        int start = screens.IndexOf("> " + command + "\n", StringComparison.Ordinal);
        Assert.True(start >= 0, "no command " + command);
        // The screen ends where the next echoed command begins; the last command's screen runs to
        // the end of the output.
        int end = screens.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        return end < 0 ? screens[start..] : screens[start..end];
    }

    [Fact]
    public void LoginShellShowsTitleAndFourTabs()
    {
        // Quitting at once leaves only the first screen, the login shell as drawn at start.
        string screens = RunHost("quit\n");

        Assert.Contains("== Window \"Аксиома-03: Конфигуратор\" 600x550 at 660,265 ==", screens);
        Assert.Contains("Tabs: [COM порт] | Bluetooth | TCP/IP клиент | TCP/IP сервер", screens);
        Assert.Contains("picker Interface_Picker: [USB] | RS485", screens);
        Assert.Contains("picker Speed_Picker: 9600 | 19200 | 38400 | 57600 | [115200] disabled", screens);
    }

    [Fact]
    public void TabsShowTheirViewsAndServerPortIsChecked()
    {
        // Each alert is dismissed with `answer OK`, so the second port check starts from a page
        // with no popup.
        string screens = RunHost(string.Join("\n",
            "tab Bluetooth", "tab TCP/IP клиент", "tab TCP/IP сервер", "wait 1",
            "set PORT_Entry", "click WaitConnectButton", "answer OK",
            "set PORT_Entry 5", "click WaitConnectButton", "answer OK", "quit") + "\n");

        string bluetooth = After(screens, "tab Bluetooth");
        Assert.Contains("button FindDeviceButton: (Поиск устройств) disabled", bluetooth);
        Assert.Contains("label LabelFooter: Bluetooth передатчик не найден или отключен", bluetooth);
        string client = After(screens, "tab TCP/IP клиент");
        Assert.Contains("entry IP_Entry:", client);
        Assert.Contains("entry PORT_Entry:", client);
        // The page looks its network up in the background: the screen after a second shows it.
        string server = After(screens, "wait 1");
        // The host name is compared with the system's own, so the test holds on any machine.
        Assert.Contains("label NameHost_Label: " + System.Net.Dns.GetHostName(), server);
        Assert.Contains("entry PORT_Entry: \"3011\"", server);
        Assert.DoesNotContain("LocalIP_Label: Не определен", server);
        Assert.Contains("-- Alert \"Ошибка\": Введен некорректный порт  [OK] --", After(screens, "click WaitConnectButton"));
        Assert.DoesNotContain("-- Alert", After(screens, "answer OK"));
        // `After` finds only the first occurrence of a command, so the second `click
        // WaitConnectButton` is looked up in the text that starts at port 5.
        string low = screens[screens.IndexOf("> set PORT_Entry 5", StringComparison.Ordinal)..];
        Assert.Contains("-- Alert \"Ошибка\": Порты ниже 12 не доступны  [OK] --", After(low, "click WaitConnectButton"));
        Assert.DoesNotContain("-- Alert", After(low, "answer OK"));
    }
}
