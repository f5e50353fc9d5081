// Stand-in for the RJCP.IO.Ports package (SerialPortStream): the list of this machine's serial
// ports. On Linux these are the /dev/ttyUSB*, /dev/ttyACM* and /dev/ttyS* entries, symbolic links
// (such as a socat pair's link) included.
namespace RJCP.IO.Ports
{
    public class PortDescription
    {
        public PortDescription(string port, string description)
        {
            Port = port;
            Description = description;
        }

        /// <summary>The device path, e.g. /dev/ttyUSB0, as SerialPort.PortName takes it.</summary>
        public string Port { get; }
        /// <summary>The device's name, e.g. ttyUSB0.</summary>
        public string Description { get; }
    }

    public class SerialPortStream
    {
        public static PortDescription[] GetPortDescriptions()
        {
            return new[] { "ttyUSB*", "ttyACM*", "ttyS*" }
                .SelectMany(pattern => Directory.GetFiles("/dev", pattern))
                .Order(StringComparer.Ordinal)
                .Select(port => new PortDescription(port, Path.GetFileName(port)))
                .ToArray();
        }
    }
}
