using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Dazzle.BaseClassLibrary.Net
{
    /// <summary>
    /// A request for the credential manager to send: the URL and the XML body.
    /// </summary>
    public class Request
    {
        public Request(string url)
        {
            Url = url;
        }

        public string Url { get; }

        public string StringContent { get; set; }
    }

    /// <summary>
    /// The raw reply body of a request.
    /// </summary>
    public class Response
    {
        public Response(byte[] content)
        {
            Content = content;
        }

        public byte[] Content { get; }
    }

    public static class HostIPAddr
    {
        /// <summary>
        /// The first IPv4 address of this machine that is not a loopback address, or null.
        /// </summary>
        public static string GetClientIPAddress()
        {
            try
            {
                IPAddress address = Dns.GetHostAddresses(Dns.GetHostName())
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
                return address == null ? null : address.ToString();
            }
            catch (SocketException)
            {
                return null;
            }
        }
    }
}
