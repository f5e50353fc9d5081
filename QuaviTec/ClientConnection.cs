namespace QuaviTeclibrary
{
    /// <summary>
    /// The client that connected to the TCP/IP server.
    /// </summary>
    public class ClientConnection
    {
        public string IPAddress { get; set; }
    }
}
