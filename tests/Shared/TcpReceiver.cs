using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests.Shared
{
    internal static class TcpReceiver
    {
        /// <summary>
        /// Listens on 127.0.0.1 at the port, runs the action, and returns what one client sends
        /// within the time given.
        /// </summary>
        public static byte[] Receive(int port, Action action, TimeSpan timeout)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                var accept = listener.AcceptTcpClientAsync();
                action();
                Assert.True(accept.Wait(timeout), $"nothing connected to port {port}");
                using (var client = accept.Result)
                using (var received = new MemoryStream())
                {
                    client.GetStream().CopyTo(received);
                    return received.ToArray();
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
