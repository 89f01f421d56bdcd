/*
 * Drives a terminal over a serial port. The constructor stores the serial settings, and CreatePort
 * passes them to the base class's Port to open the COM port. No signature callback reaches the
 * base, signature capture is off, and the display width is 21 characters.
 */
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Rba
{
    public class IngenicoRbaIPP320 : IngenicoRbaApi
    {
        private readonly string _portName;
        private readonly int _comBaudRate;
        private readonly string _comParity;
        private readonly float _comStopBits;
        private readonly int _comDataBits;
        private readonly int _comWriteReadTimeout;

        public IngenicoRbaIPP320(string port, CardDataReceived cardDataReceived, TransactionCanceled canceled,
            DeviceStatusChanged statusChanged, int comBaudRate, string comParity,
            float comStopBits, int comDataBits, int comWriteReadTimeout, PinPadActivityLog logger) : base(
            cardDataReceived, canceled, null, statusChanged, logger)
        {
            // Every colon is removed, so "COM3:" becomes "COM3".
            _portName = port.Replace(":", "");
            _comBaudRate = comBaudRate;
            _comParity = comParity;
            _comStopBits = comStopBits;
            _comDataBits = comDataBits;
            _comWriteReadTimeout = comWriteReadTimeout;
            CommunicationPortType = CommunicationPortType.ComPort;
            DisplayCharsWidth = 21;
            SupportsSignatureCapture = false;
        }

        protected override void CreatePort()
        {
            Port.CreateComPort(_portName, _comBaudRate, _comParity, _comStopBits, _comDataBits,
                _comWriteReadTimeout);
        }
    }
}
