/*
 * Carries bytes to and from a device over either a serial port or a USB HID device, chosen once at
 * construction. A caller builds the transport with CreateComPort or CreateHid, then calls Open and
 * Write. Incoming bytes from the serial event or the HID callback reach the DataReceived delegate,
 * with HID reports first stripped of their two-byte header. A failed write reports through the
 * TransactionCanceled delegate and then closes. Close releases whichever transport exists and
 * drops both delegates; Dispose, the finalizer, a failed write and a failed open all reach it.
 */
using System;
using System.IO.Ports;
using System.Text;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.UsbLibrary;

namespace QUAVONIX.Shell.Terminal.IngenicoApi
{
    internal class CommunicationPort : IDisposable
    {
        private readonly PinPadActivityLog _logger;
        /// <summary>
        /// Set only by CreateComPort and cleared by Close.
        /// </summary>
        private SerialPort _comPort;
        /// <summary>
        /// Set only when CreateHid finds the device; null means none was found or it was closed.
        /// </summary>
        private SpecifiedDevice _hid;
        /// <summary>
        /// Cleared by Close, so no cancel is reported once the port is closed.
        /// </summary>
        private TransactionCanceled _onCancel;
        private DataReceived _onDataReceived;

        public CommunicationPort(CommunicationPortType type, TransactionCanceled canceled, DataReceived received,
            PinPadActivityLog logger)
        {
            _logger = logger;
            _logger.WriteToEventLog("(cc#1) CommunicationController Constructor 1");
            Type = type;
            _onCancel = canceled;
            _onDataReceived = received;
        }

        /// <summary>
        /// Suppressing finalization after Close keeps the finalizer from running Close a second
        /// time.
        /// </summary>
        public void Dispose()
        {
            _logger.WriteToEventLog("(cc#2.1) Dispose()");
            Close();
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Throws unless Type is ComPort, and may still return null before CreateComPort or after
        /// Close.
        /// </summary>
        public SerialPort ComPort
        {
            get
            {
                if (Type != CommunicationPortType.ComPort)
                {
                    throw new Exception("Wrong type of device communication controller");
                }

                return _comPort;
            }
        }

        public SpecifiedDevice Hid
        {
            get
            {
                if (Type != CommunicationPortType.Hid)
                {
                    throw new Exception("Wrong type of device communication controller");
                }

                return _hid;
            }
        }

        public CommunicationPortType Type { get; private set; }

        /// <summary>
        /// A HID link counts as open as soon as the device was found, since it has no separate open
        /// step.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (Type == CommunicationPortType.ComPort)
                {
                    return _comPort != null && _comPort.IsOpen;
                }

                return Hid != null;
            }
        }

        private void HID_OnDataReceived(byte[] data)
        {
            // Reports with no bytes beyond the two-byte header are dropped.
            if (data.Length < 3)
                return;

            var deviceData = new byte[data.Length - 2];

            // Skips the two header bytes, so a 32-byte report yields 30 data bytes.
            Array.Copy(data, 2, deviceData, 0, deviceData.Length);

            _onDataReceived?.Invoke(deviceData);
        }

        ~CommunicationPort()
        {
            _logger.WriteToEventLog("(cc#2) ~CommunicationController()");
            Close();
        }

        /// <summary>
        /// Each argument out of range falls back to a default instead of failing.
        /// </summary>
        public void CreateComPort(string portName, int comBaudRate, string comParity, float comStopBits, int comDataBits,
            int comWriteReadTimeout)
        {
            _logger.WriteToEventLog("(cc#3) CreateCOMPort 1");

            // Case and surrounding spaces are ignored, and any unknown name falls back to no
            // parity.
            var parity = comParity.Trim().ToUpper();
            Parity deviceParity;
            switch (parity)
            {
                case "NONE":
                    deviceParity = Parity.None;
                    break;
                case "EVEN":
                    deviceParity = Parity.Even;
                    break;
                case "ODD":
                    deviceParity = Parity.Odd;
                    break;
                case "MARK":
                    deviceParity = Parity.Mark;
                    break;
                case "SPACE":
                    deviceParity = Parity.Space;
                    break;
                default:
                    deviceParity = Parity.None;
                    break;
            }

            StopBits deviceStopBits;
            // Only 1, 1.5 and 2 are recognised; any other value uses one stop bit.
            if (Math.Abs(comStopBits - 1.0f) < float.Epsilon)
            {
                deviceStopBits = StopBits.One;
            }
            else if (Math.Abs(comStopBits - 1.5) < float.Epsilon)
            {
                deviceStopBits = StopBits.OnePointFive;
            }
            else if (Math.Abs(comStopBits - 2.0f) < float.Epsilon)
            {
                deviceStopBits = StopBits.Two;
            }
            else
            {
                deviceStopBits = StopBits.One;
            }

            // The timeout is given in seconds and stored in milliseconds: 3 becomes 3000 ms, while
            // 0 or less becomes 5000 ms.
            var writeReadTimeout = comWriteReadTimeout < 1 ? 5000 : comWriteReadTimeout * 1000;
            _comPort = new SerialPort(
                portName,
                comBaudRate < 75 ? 19200 : comBaudRate,
                deviceParity,
                comDataBits < 4 || comDataBits > 8 ? 8 : comDataBits,
                deviceStopBits)
            {
                Encoding = Encoding.ASCII,
                WriteTimeout = writeReadTimeout,
                ReadTimeout = writeReadTimeout
            };

            // Subscribed here, and removed again in Close before the port is closed.
            _comPort.DataReceived += COMPort_OnDataReceived;

            _logger.WriteToEventLog("(cc#4) CreateCOMPort 2");
        }

        /// <summary>
        /// Requires Type to be Hid, since the callback is set through the Hid property, which
        /// throws for any other type.
        /// </summary>
        public void CreateHid(int usbVendorId, int usbProductId)
        {
            _logger.WriteToEventLog("(cc#5) CreateHID - Begin");
            // A failure while searching is treated the same as a device that is not present.
            try
            {
                _hid = SpecifiedDevice.FindSpecifiedDevice(usbVendorId, usbProductId);
            }
            catch
            {
                _hid = null;
            }

            _logger.WriteToEventLog(
                $"({(_hid != null ? "OK" : "Not found")}) CreateHID - End: USBVendorID={usbVendorId} USBProductID={usbProductId}");

            if (_hid == null)
                return;

            Hid.DataRecievedCallback = HID_OnDataReceived;
        }

        public bool Open()
        {
            _logger.WriteToEventLog("(cc#6) Open()");
            // A HID device needs no opening, so this only reports whether CreateHid found it.
            if (Type != CommunicationPortType.ComPort)
            {
                return IsOpen;
            }

            return OpenComPort();
        }

        public void Close()
        {
            _logger.WriteToEventLog("(cc#7) Close 1");

            // Clearing the delegates first stops any further data or cancel from reaching the
            // caller during and after shutdown.
            _onCancel = null;
            _onDataReceived = null;
            if (_comPort != null)
            {

                _comPort.DataReceived -= COMPort_OnDataReceived;
                try
                {
                    if (_comPort.IsOpen)
                    {
                        _comPort.Close();
                    }
                }
                catch (Exception ex)
                {
                    _logger.WriteToEventLog($"(cc#7.1) Error: {ex.Message}, StackTrace: {ex.StackTrace}");
                }
                _comPort = null;
            }

            if (_hid != null)
            {
                _hid.Dispose();
                _hid = null;
            }

            _logger.WriteToEventLog("(cc#8) Close 2");
        }

        public void Write(byte[] command)
        {
            _logger.WriteToEventLog("(cc#9) Writing\nCommand: " + Encoding.ASCII.GetString(command), false);
            // Writing to a closed port does nothing and reports nothing.
            if (!IsOpen)
            {
                return;
            }

            try
            {
                if (Type == CommunicationPortType.ComPort)
                {
                    _comPort.Write(command, 0, command.Length);
                }
                else if (Type == CommunicationPortType.Hid)
                {
                    WriteToHid(command);
                }
            }

            catch (Exception exception)
            {
                // The cancel must be reported before Close, because Close clears the cancel
                // delegate.
                _onCancel?.Invoke(CancelReasons.UnexpectedError, exception.Message);
                Close();
            }
        }

        private void WriteToHid(byte[] data)
        {
            const int bytesInPacket = 30;


            // Integer division plus one: 45 bytes gives 1 + 1 = 2 packets, 10 bytes gives one, and
            // exactly 30 bytes gives two, the second all zeros.
            var packetsCount = Convert.ToInt32(Math.Truncate(data.Length / (decimal)bytesInPacket)) + 1;

            // The data is zero-padded to a whole number of 30-byte packets.
            var resizedData = new byte[packetsCount * bytesInPacket];
            Array.Copy(data, 0, resizedData, 0, data.Length);

            // Every packet is 32 bytes: a first byte of 2, then the payload length 30, then 30
            // payload bytes.
            var buffer = new byte[bytesInPacket + 2];

            for (var i = 0; i < packetsCount; i++)
            {
                Array.Copy(resizedData, i * bytesInPacket, buffer, 2, bytesInPacket);
                buffer[0] = 2;
                buffer[1] = Convert.ToByte(bytesInPacket);
                _hid.SendData(buffer);
            }
        }

        private bool OpenComPort()
        {
            _logger.WriteToEventLog("(cc#10) OpenCOMPort 1");
            // CreateComPort must have run first, otherwise opening fails without an error.
            if (Type != CommunicationPortType.ComPort || _comPort == null)
            {
                return false;
            }
            try
            {
                _comPort.Open();
            }
            catch
            {
                // A port that cannot be opened is closed, which also drops the delegates, so this
                // controller cannot be reused.
                Close();
                return false;
            }

            _logger.WriteToEventLog("(cc#11) OpenCOMPort 2");
            return IsOpen;
        }

        private void COMPort_OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            _logger.WriteToEventLog("(cc#12) COMPort_OnDataReceived", false);
            // Reads only what is buffered at this moment; a message may span several events, so
            // the caller must reassemble it. The event's own port is read, since Close may clear
            // the field meanwhile, and a port closed meanwhile ends the event quietly.
            var port = (SerialPort)sender;
            byte[] data;
            try
            {
                var bytesToRead = port.BytesToRead;
                data = new byte[bytesToRead];
                port.Read(data, 0, bytesToRead);
            }
            catch (InvalidOperationException)
            {
                return;
            }
            _onDataReceived?.Invoke(data);
        }
    }
}
