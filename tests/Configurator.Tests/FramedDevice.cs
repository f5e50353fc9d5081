using System.Text;
using QuaviTec;

/// <summary>
/// A heat computer of the smallest kind for the link tests: it answers command 1 with 600 bytes (so
/// an answer spans several Bluetooth pieces) and command 2 with firmware "v3.2.0", a version the
/// launcher does not load, and notes every command it gets.
/// </summary>
static class FramedDevice
{
    public static void Serve(Stream input, Stream output, List<ushort> commands)
    {
        var protocol = new Protocol();
        var buffer = new byte[4096];
        int count;
        try
        {
            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                var packet = protocol.PripareDataForRead(buffer, count, out int status);
                if (status != 1)
                    continue;
                lock (commands)
                    commands.Add(packet.Command);
                byte[] data = packet.Command == 2 ? Encoding.ASCII.GetBytes("v3.2.0\0\0\0\0") : new byte[600];
                output.Write(protocol.PripareDataForSend(data, packet.Command, 0, 0, 0, 0));
                output.Flush();
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Starts the configurator through stubs/MauiHost in this process and returns its screens.</summary>
    public static string RunHost(string commands) => DeviceLinkTests.RunHost(commands.Split('\n', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The screen drawn after the command, up to the next command.</summary>
    public static string After(string screens, string command)
    {
        int start = screens.IndexOf("> " + command + "\n", StringComparison.Ordinal);
        Xunit.Assert.True(start >= 0, "no command " + command);
        int end = screens.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        return end < 0 ? screens[start..] : screens[start..end];
    }
}
