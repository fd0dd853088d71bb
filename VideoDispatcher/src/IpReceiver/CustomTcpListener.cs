using System.Net;
using System.Net.Sockets;

namespace IpReceiver
{
    /// <summary>
    /// This overridden class is necessary because TcpListener.Server is protected
    /// </summary>
    public class CustomTcpListener : TcpListener
    {
        /// <summary>
        /// Exposes the protected Server socket so an option can be set on it.
        /// </summary>
        private Socket Socket
        {
            get { return Server; }
        }
        public CustomTcpListener(IPAddress ip, int port)
            : base(ip,port)
        {
            // Set in the constructor, before Start binds the socket, so the port can be rebound
            // while earlier connections are still closing.
            Socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
        }
    }
}
