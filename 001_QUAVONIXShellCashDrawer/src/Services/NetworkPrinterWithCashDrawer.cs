/*
 * Opens a printer-attached drawer by sending its open signal over TCP. The port comes from
 * SetPort, or from Initialize, which looks it up in the Windows printer list and, for TCP/IP
 * ports, in the print monitor's registry key. Open needs a port from one of those two calls and a
 * description from InitializeGeneric.
 */
using QUAVONIX.Shell.CashDrawer.Interfaces;
using QUAVONIX.Shell.CashDrawer.Models;
using Microsoft.Win32;
using System;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace QUAVONIX.Shell.CashDrawer.Services
{
    /// <summary>
    /// Implementation for a printer with a cash drawer which implements the proprietary protocol.
    /// </summary>
    public class NetworkPrinterWithCashDrawer : ICashDrawerGeneric
    {
        /// <summary>
        /// Finds the first dotted group of four 1–3 digit numbers, plus an optional colon and up to
        /// five digits captured as Port.
        /// </summary>
        private readonly Regex _extractIPandPortRegex = new Regex(@"(?<IP>(?:(?:[0-9]{1,3}\.){3})(?:[0-9]{1,3}))+(?::)?(?<Port>[0-9]{1,5})?");

        private string _portName;

        private CashDrawerDescription _cashDrawerDescription;

        #region Private Methods

        /// <summary>
        /// Initializes.
        /// </summary>
        /// <param name="printerName">Name of the printer.</param>
        /// <exception cref="System.InvalidOperationException">Already initialiazed.</exception>
        public void Initialize(string printerName)
        {
            // Throws if a port is already set, including one set through SetPort, so each instance
            // gets its port only once.
            if (!string.IsNullOrWhiteSpace(_portName))
            {
                throw new InvalidOperationException("Already initialiazed.");
            }

            DeviceName = printerName;
            _portName = GetPrinterPort(DeviceName);
        }

        public void SetPort(string port)
        {
            _portName = port;
        }

        public void InitializeGeneric(CashDrawerDescription cashDrawerDescription)
        {
            _cashDrawerDescription = cashDrawerDescription;
        }

        /// <summary>
        /// Opens this instance.
        /// </summary>
        public void Open()
        {
            Socket socket = null;
            try
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.NoDelay = true;

                IPAddress ipAddress;
                // Strips a "tcp:" prefix in any case. A port that is not an address, such as
                // "usbprn:..." or "LPT1:", returns without sending and without an error, and
                // finally still closes the socket.
                if (!IPAddress.TryParse(_portName.ToLower().StartsWith("tcp:", StringComparison.Ordinal) ? _portName.Substring(4) : _portName, out ipAddress))
                {
                    return;
                }
                // Always port 9100, whatever port the stored string carries.
                IPEndPoint endPoint = new IPEndPoint(ipAddress, port: 9100);
                socket.Connect(endPoint);

                var b = GetSignalsFromString(_cashDrawerDescription.OpenSignal);

                socket.Send(b);
            }
            finally
            {
                // Closed on every path; a failed connect or send reaches the caller.
                socket?.Close();
            }
        }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>
        /// The name of the device.
        /// </value>
        public string DeviceName { get; private set; }

        #endregion

        /// <summary>
        /// Matches printers by exact, case-sensitive name. A port name with four dot-separated
        /// parts is treated as TCP/IP: HostName is preferred, IPAddress is the fallback, and a
        /// missing key leaves the WMI port name in place.
        /// </summary>
        public string GetPrinterPort(string printerName)
        {
            ManagementObjectSearcher printerQuery = new ManagementObjectSearcher("Select * from Win32_Printer");
            foreach (ManagementObject printer in printerQuery.Get())
            {
                var name = printer["Name"].ToString();
                if (printerName.Equals(name))
                {
                    var portName = printer["PortName"].ToString();

                    if (4 == portName.Split('.').Length)
                    {
                        string hostName;
                        var standardTcpIpObj = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + portName, RegistryKeyPermissionCheck.Default, RegistryRights.QueryValues);
                        if (standardTcpIpObj != null)
                        {
                            hostName = (string)standardTcpIpObj.GetValue("HostName", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                            if (string.IsNullOrWhiteSpace(hostName))
                            {
                                hostName = (string)standardTcpIpObj.GetValue("IPAddress", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                            }
                            portName = hostName;
                        }
                        // A host name with no dotted numbers gives an empty match, so the result
                        // is "TCP:" and Open later sends nothing.
                        hostName = _extractIPandPortRegex.Match(portName).Value;
                        return "TCP:" + hostName;
                    }

                    if (portName.Contains("LPT") || portName.Contains("COM"))
                    {
                        return portName;
                    }
                }
            }
            // Reached when no printer matched, or when the matching printer's port was neither
            // TCP/IP, LPT nor COM.
            return "usbprn:" + printerName;
        }

        /// <summary>
        /// "1,2,3" gives {1,2,3}. A null signal, a non-number or a value over 255 throws.
        /// </summary>
        private byte[] GetSignalsFromString(string openSignal)
        {
            var signalStrings = openSignal.Split(',');
            var s = new byte[signalStrings.Length];
            for (int i = 0; i < signalStrings.Length; i++)
            {
                s[i] = byte.Parse(signalStrings[i]);
            }
            return s;
        }
    }

}
