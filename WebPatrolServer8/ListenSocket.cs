using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WebPatrolServer8
{
    /// <summary>
    /// How both servers' windows listen: Listen.server bound to the port on all addresses, and
    /// Listen.ListenClient on a background thread until the window closes the socket.
    /// </summary>
    public static class ListenSocket
    {
        public static Socket Bind(int Port)
        {
            Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            server.Bind(new IPEndPoint(IPAddress.Any, Port));
            server.Listen(100);
            return server;
        }

        public static void Run(ThreadStart ListenClient)
        {
            Thread t = new Thread(delegate()
            {
                try
                {
                    ListenClient();
                }
                catch (SocketException)
                {
                    // Accept fails once the socket is closed: the window is closing.
                }
            });
            t.IsBackground = true;
            t.Start();
        }
    }
}
