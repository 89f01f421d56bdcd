// Stand-in for the StarIO SDK (StarMicronics.StarIO), which no package registry serves. It holds
// only what StarPrinterWithCashDrawer calls: a "TCP:<ip>" port writes to that host's port 9100,
// and any other port throws PortException.
using System;
using System.Net.Sockets;

namespace StarMicronics.StarIO
{
    public interface IPort
    {
        bool GetOnlineStatus();

        uint WritePort(byte[] writeBuffer, uint offset, uint size);
    }

    public class PortException : Exception
    {
        public PortException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class StarPrinterStatus
    {
    }

    public class Factory
    {
        public static Factory I { get; } = new Factory();

        /// <summary>
        /// portSettings is ignored here, while the real SDK reads port options from it.
        /// </summary>
        public IPort GetPort(string portName, string portSettings, int timeoutMillis)
        {
            if (portName == null || !portName.StartsWith("TCP:", StringComparison.OrdinalIgnoreCase))
            {
                throw new PortException("Unsupported port: " + portName);
            }
            return new TcpPort(portName.Substring(4), timeoutMillis);
        }

        public void ReleasePort(IPort port)
        {
            (port as TcpPort)?.Close();
        }

        private class TcpPort : IPort
        {
            private readonly TcpClient _client = new TcpClient();

            public TcpPort(string host, int timeoutMillis)
            {
                try
                {
                    if (!_client.ConnectAsync(host, 9100).Wait(timeoutMillis))
                    {
                        throw new TimeoutException("No answer from " + host);
                    }
                }
                catch (Exception ex)
                {
                    _client.Close();
                    throw new PortException("Cannot open TCP:" + host, ex);
                }
                _client.SendTimeout = timeoutMillis;
            }

            public bool GetOnlineStatus()
            {
                // Reports only whether the socket is connected. The real port asks the printer
                // itself whether it is online.
                return _client.Connected;
            }

            public uint WritePort(byte[] writeBuffer, uint offset, uint size)
            {
                try
                {
                    return (uint)_client.Client.Send(writeBuffer, (int)offset, (int)size, SocketFlags.None);
                }
                catch (SocketException ex)
                {
                    throw new PortException(ex.Message, ex);
                }
            }

            public void Close()
            {
                _client.Close();
            }
        }
    }
}
