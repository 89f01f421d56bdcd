using QUAVONIX.Shell.CashDrawer.Interfaces;
using Microsoft.Win32;
using StarMicronics.StarIO;
using System;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.RegularExpressions;

namespace QUAVONIX.Shell.CashDrawer.Services
{
    public class StarPrinterWithCashDrawer : ICashDrawer
    {
        /// <summary>
        /// Same IPv4 pattern as NetworkPrinterWithCashDrawer, kept as a separate copy here.
        /// </summary>
        private static Regex ExtractIPandPortRegex = new Regex(@"(?<IP>(?:(?:[0-9]{1,3}\.){3})(?:[0-9]{1,3}))+(?::)?(?<Port>[0-9]{1,5})?");

        private IPort _sPort;

        private StarPrinterStatus _sPrinterStatus;

        private string _portName;

        #region Signatures

        /// <summary>
        /// Create the file to write
        /// </summary>
        /// <param name="lpFileName">The name of the file.</param>
        /// <param name="dwDesiredAccess">The requested access to the file.</param>
        /// <param name="dwShareMode">The requested sharing mode of the file.</param>
        /// <param name="lpSecurityAttributes">A pointer to a SECURITY_ATTRIBUTES structure.</param>
        /// <param name="dwCreationDisposition">An action to take on a file or device that exists or does not exist.</param>
        /// <param name="dwFlagsAndAttributes">The file attributes and flags.</param>
        /// <param name="hTemplateFile">A valid handle to a template file with the GENERIC_READ access right.</param>
        /// <returns>An open handle to the specified file</returns>
        [DllImport("Kernel32.dll", EntryPoint = "CreateFileA")]
        private static extern IntPtr CreateFileA([MarshalAs(UnmanagedType.LPStr)] string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        #endregion

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>
        /// The name of the device.
        /// </value>
        public string DeviceName { get; private set; }

        public void SetPort(string port)
        {
            _portName = port;
        }


        /// <summary>
        /// Initializes.
        /// </summary>
        /// <param name="printerName">Name of the printer.</param>
        /// <exception cref="System.InvalidOperationException">Already initialiazed.</exception>
        public void Initialize(string printerName)
        {
            // Throws if a port is already set, including one set through SetPort.
            if (!string.IsNullOrWhiteSpace(_portName))
            {
                throw new InvalidOperationException("Already initialiazed.");
            }

            DeviceName = printerName;
            _portName = GetPrinterPort(DeviceName);
        }

        /// <summary>
        /// Opens this instance.
        /// </summary>
        public void Open()
        {
            // Bell = 7
            if (_portName.Contains("LPT"))
            {
                // Sends the single byte 7 (BEL) as the drawer open command, over LPT or through
                // StarIO.
                PrintToLPTPrinter("" + (char)7);
            }
            else
            {
                try
                {
                    PrintToPrinter("" + (char)7);
                }
                catch (Exception ex)
                {

                    // Rethrowing with "throw ex" resets the exception's stack trace.
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Port errors and an offline printer return silently, so a failed open is not reported.
        /// </summary>
        private void PrintToPrinter(string prnData)
        {
            // Releases any port left over from an earlier call before a new one is acquired.
            if (_sPort != null)
                StarMicronics.StarIO.Factory.I.ReleasePort(_sPort);
            bool isOnline;
            try
            {
                // The 10000 is the StarIO open timeout, in milliseconds.
                _sPort = Factory.I.GetPort(_portName, "", 10000);
                isOnline = _sPort.GetOnlineStatus();
            }
            catch (PortException)
            {
                if (_sPort != null)
                {
                    Factory.I.ReleasePort(_sPort);
                }

                _sPort = null;
                return;
            }

            if (!isOnline)
            {
                Factory.I.ReleasePort(_sPort);
            }

            else
            {
                var sendData = Encoding.UTF8.GetBytes(prnData);

                uint total = 0;

                // WritePort may accept fewer bytes than asked, so the loop keeps sending the rest.
                while (sendData.Length > total)
                {
                    var tmp = total;

                    try
                    {
                        total += _sPort.WritePort(sendData, total, (uint)sendData.Length - total);
                    }
                    catch (PortException)
                    {
                        Factory.I.ReleasePort(_sPort);
                        _sPort = null;
                        return;
                    }

                    //Check status.
                    if (tmp == total)
                    {
                        Factory.I.ReleasePort(_sPort);
                        _sPort = null;
                        return;
                    }
                }


                Factory.I.ReleasePort(_sPort);
            }

            _sPort = null;
        }
        private void PrintToLPTPrinter(string prnData)
        {
            // Initializing some parameter to print the data
            IntPtr pIn = new IntPtr(0);
            // The numeric arguments are Win32 values: 3 for access is GENERIC_READ|GENERIC_WRITE,
            // 3 for sharing is read|write, and 3 for creation is OPEN_EXISTING.
            IntPtr phFile = CreateFileA(_portName, 3, 3, pIn, 3, 0, pIn);
            // Success is judged by the handle. The FileStream owns the handle and closes it.

            // Checking if can write to lpt1
            if (phFile != new IntPtr(-1))
            {
                // Creating a filestream object to write the data
                FileStream lOutFile = new FileStream(phFile, FileAccess.ReadWrite, true, 1024, false);

                // encoding the data with UTF8 format
                Encoder utf8Encoder = Encoding.UTF8.GetEncoder();
                char[] printchar = prnData.ToCharArray();
                // The buffer is fixed at 10 bytes and written in full, so one BEL byte is followed
                // by nine zero bytes.
                byte[] printbyte = new byte[10];
                utf8Encoder.GetBytes(printchar, 0, printchar.Length, printbyte, 0, true);

                // Writing the data to the parallel port
                lOutFile.Write(printbyte, 0, printbyte.Length);
                lOutFile.Flush();
                lOutFile.Close();
            }
        }

        /// <summary>
        /// Same port resolution as NetworkPrinterWithCashDrawer.GetPrinterPort.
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
                        string hostName = null;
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
                        hostName = ExtractIPandPortRegex.Match(portName).Value;
                        return "TCP:" + hostName;
                    }

                    if (portName.Contains("LPT") || portName.Contains("COM"))
                    {
                        return portName;
                    }
                }
            }
            return $"usbprn:{printerName}";
        }
    }

}
