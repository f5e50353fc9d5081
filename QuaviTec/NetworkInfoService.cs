using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace QuaviTeclibrary
{
    public class NetworkInfo
    {
        public string PrimaryIPv4 { get; set; }
        public string HostName { get; set; }
    }

    /// <summary>
    /// Address and name under which the TCP/IP server can be reached.
    /// </summary>
    public class NetworkInfoService
    {
        /// <summary>
        /// PrimaryIPv4 is the first IPv4 address of the first working non-loopback interface, null
        /// when there is none.
        /// </summary>
        public Task<NetworkInfo> GetNetworkInfoAsync()
        {
            return Task.Run(() => new NetworkInfo
            {
                PrimaryIPv4 = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString(),
                HostName = Dns.GetHostName()
            });
        }
    }
}
