using QUAVONIX.Shell.CashDrawer.Interfaces;
using QUAVONIX.Shell.CashDrawer.Models;
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;


namespace QUAVONIX.Shell.CashDrawer.Services
{
    /// <summary>
    /// Implementation for a generic cash drawer which runs on LPT or COM port.
    /// </summary>
    public class GenericCashDrawer : ICashDrawerGeneric
    {
        private CashDrawerDescription _cashDrawerDescription;

        #region Signatures

        private const int PortWriteTimeout = 5000;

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
        /// <remarks>http://msdn.microsoft.com/library/aa363858.aspx</remarks>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string lpFileName,
            FileAccess dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        #endregion

        #region Private Methods

        /// <summary>
        /// Parses a comma-separated list of decimal bytes; for example, "27,112,0" becomes {27,
        /// 112, 0}. A value outside 0–255 or a non-number throws.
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


        /// <summary>
        /// Initializes.
        /// </summary>
        /// <param name="deviceName">Name of the device.</param>
        public void Initialize(string deviceName)
        {
        }

        public void InitializeGeneric(CashDrawerDescription cashDrawerDescription)
        {
            _cashDrawerDescription = cashDrawerDescription;
        }

        public void SetPort(string port)
        {
            
        }

        public string GetPrinterPort(string printerName)
        {
            return string.Empty;
        }


        /// <summary>
        /// Opens this instance.
        /// </summary>
        public void Open()
        {
            // Undefined and Usb port types do nothing here.
            if (_cashDrawerDescription.PortType == PortType.Com)
            {
                OpenBySerialPort();
            }
            else if (_cashDrawerDescription.PortType == PortType.Lpt)
            {
                OpenByParallelPort();
            }
        }

        /// <summary>
        /// Gets the name of the device.
        /// </summary>
        /// <value>
        /// The name of the device.
        /// </value>
        public string DeviceName
        {
            get
            {
                return "Generic COM or LPT Cash Drawer";
            }
        }

        #endregion

        /// <summary>
        /// PortSettings is "baud,parity,databits,stopbits", for example "9600,n,8,1"; fewer than
        /// four fields throws an IndexOutOfRangeException.
        /// </summary>
        private void OpenBySerialPort()
        {
            var portSettings = _cashDrawerDescription.PortSettings.Split(',');
            // With no port configured, nothing is sent and no error is raised.
            if (string.IsNullOrWhiteSpace(_cashDrawerDescription.Port))
            {
                return;
            }

            var port = new SerialPort(_cashDrawerDescription.Port);
            port.WriteTimeout = PortWriteTimeout;
            port.BaudRate = int.Parse(portSettings[0]);
            switch (portSettings[1].ToLower())
            {
                case "o":
                    port.Parity = Parity.Odd;
                    break;
                case "e":
                    port.Parity = Parity.Even;
                    break;
                case "m":
                    port.Parity = Parity.Mark;
                    break;
                case "s":
                    port.Parity = Parity.Space;
                    break;
                // Any parity letter other than o, e, m or s means no parity.
                default:
                    port.Parity = Parity.None;
                    break;
            }
            port.DataBits = int.Parse(portSettings[2]);
            switch (portSettings[3])
            {
                case "1":
                    port.StopBits = StopBits.One;
                    break;
                case "2":
                    port.StopBits = StopBits.Two;
                    break;
                case "1.5":
                    port.StopBits = StopBits.OnePointFive;
                    break;
                // SerialPort rejects StopBits.None, so any value other than "1", "1.5" or "2" makes
                // this assignment throw.
                default:
                    port.StopBits = StopBits.None;
                    break;
            }
            try
            {
                port.Open();
                var b = GetSignalsFromString(_cashDrawerDescription.OpenSignal);
                port.Write(b, 0, b.Length);
            }
            finally
            {
                // The port is closed even when the write fails or times out; the exception still
                // propagates.
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
        }

        private void OpenByParallelPort()
        {

            if (string.IsNullOrWhiteSpace(_cashDrawerDescription.Port))
            {
                return;
            }

            // Opens the LPT device exclusively (share mode 0). If the device cannot be opened, the
            // handle is invalid and the FileStream constructor throws.
            using (var handler = CreateFile(_cashDrawerDescription.Port, FileAccess.ReadWrite, 0, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
            {
                using (FileStream port = new FileStream(handler, FileAccess.ReadWrite))
                {
                    if (port.CanTimeout)
                        port.WriteTimeout = PortWriteTimeout;
                    var d = GetSignalsFromString(_cashDrawerDescription.OpenSignal);
                    port.Write(d, 0, d.Length);
                }
            }
        }

    }

}
