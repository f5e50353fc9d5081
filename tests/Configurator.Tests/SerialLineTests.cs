using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

/// <summary>
/// The COM tab over a socat pty pair (/dev/ttyUSB90 for the configurator, /dev/ttyUSB91 for a device
/// in the test). Needs socat and stubs/SerialLine/libptyshim.so (see the README): without the shim
/// the port cannot be opened; with it preloaded the configurator opens the port, identifies the
/// device, and tells when the line drops.
/// </summary>
public class SerialLineTests
{
    const string Port = "/dev/ttyUSB90", DevicePort = "/dev/ttyUSB91";

    static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "../.."));

    [Fact]
    public void ComTabOpensThePortThroughTheShimAndTellsOfTheDrop()
    {
        string shim = Path.Combine(RepoRoot(), "stubs/SerialLine/libptyshim.so");
        Assert.True(File.Exists(shim), "build the shim: gcc -shared -fPIC -o stubs/SerialLine/libptyshim.so stubs/SerialLine/ptyshim.c -ldl");
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={DevicePort}");
        // Stopped by SIGTERM, socat closes the pair (the line drops) and removes its links.
        void StopSocat()
        {
            if (!socat.HasExited)
                Process.Start("kill", socat.Id.ToString()).WaitForExit();
            socat.WaitForExit();
        }
        try
        {
            for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(DevicePort)); i++)
                Thread.Sleep(100);
            var commands = new List<ushort>();
            new Thread(() =>
            {
                using var read = new FileStream(DevicePort, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                using var write = new FileStream(DevicePort, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
                FramedDevice.Serve(read, write, commands);
            }) { IsBackground = true }.Start();

            // This process has no shim: System.IO.Ports cannot set DTR on the pty.
            string screens = FramedDevice.RunHost("pick ComPort_Picker ttyUSB90\nclick ПОДКЛЮЧИТЬ\nclick OK\nquit\n");
            Assert.Contains("label MessageLabel: Невозможно открыть порт " + Port, FramedDevice.After(screens, "click ПОДКЛЮЧИТЬ"));

            var start = new ProcessStartInfo("dotnet", typeof(MauiHost.Host).Assembly.Location)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8
            };
            start.Environment["LD_PRELOAD"] = shim;
            // Starts the host, connects on the COM tab and waits for the device's version to be refused.
            Process Connect(StringBuilder output)
            {
                var host = Process.Start(start);
                host.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                host.BeginOutputReadLine();
                host.StandardInput.WriteLine("pick ComPort_Picker ttyUSB90");
                host.StandardInput.WriteLine("click ПОДКЛЮЧИТЬ");
                host.StandardInput.Flush();
                for (int i = 0; i < 300 && !output.ToString().Contains("не поддерживается"); i++)
                    Thread.Sleep(100);
                return host;
            }
            void Quit(Process host, string last)
            {
                host.StandardInput.WriteLine(last);
                host.StandardInput.WriteLine("quit");
                host.StandardInput.Flush();
                Assert.True(host.WaitForExit(30000));
                host.WaitForExit(); // without a timeout it also waits for the last output lines
            }

            // The user's OK on the popup cancels the link, and the port is closed: the host holds
            // no descriptor of the line's pty any more.
            string pty = File.ResolveLinkTarget(Port, true).FullName;
            using (var cancelled = Connect(new StringBuilder()))
            {
                bool Holds() => new DirectoryInfo("/proc/" + cancelled.Id + "/fd").GetFiles().Any(fd => fd.LinkTarget == pty);
                Assert.True(Holds());
                cancelled.StandardInput.WriteLine("click OK");
                cancelled.StandardInput.Flush();
                for (int i = 0; i < 50 && Holds(); i++)
                    Thread.Sleep(100);
                Assert.False(Holds(), "the port stays open after the user's cancel");
                Quit(cancelled, "show");
            }

            var output = new StringBuilder();
            using var host = Connect(output);
            StopSocat();
            Quit(host, "wait 1");

            screens = output.ToString();
            Assert.Contains("Версия ПО тепловычислителя (v3.2) не поддерживается", FramedDevice.After(screens, "click ПОДКЛЮЧИТЬ"));
            lock (commands)
                Assert.Equal(new ushort[] { 1, 2, 1, 2 }, commands);
            Assert.Contains("label MessageLabel: Соединение прервано", FramedDevice.After(screens, "wait 1"));
        }
        finally
        {
            StopSocat();
        }
    }
}
