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

    [Fact]
    public void LoginShellShowsTitleAndFourTabs()
    {
        string screens = RunHost("quit\n");

        Assert.Contains("== Window \"Аксиома-03: Конфигуратор\" 600x550 at 660,265 ==", screens);
        Assert.Contains("Tabs: [COM порт] | Bluetooth | TCP/IP клиент | TCP/IP сервер", screens);
    }
}
