/*
 * Drives a terminal over USB HID. The constructor stores the vendor and product IDs, and
 * CreatePort passes them to Port. The signature callback reaches the base, signature capture is
 * enabled, and the display width is 39 characters.
 */
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Rba
{
    public class IngenicoRbaIsc250 : IngenicoRbaApi
    {
        private readonly int _usbVendorId;
        private readonly int _usbProductId;

        public IngenicoRbaIsc250(CardDataReceived cardDataReceived, TransactionCanceled canceled,
            SignatureReceived signatureReceived, DeviceStatusChanged statusChanged, int usbVendorId, int usbProductId, PinPadActivityLog logger) : 
            base(cardDataReceived, canceled, signatureReceived, statusChanged, logger)
        {
            _usbVendorId = usbVendorId;
            _usbProductId = usbProductId;
            CommunicationPortType = CommunicationPortType.Hid;
            DisplayCharsWidth = 39;
            SupportsSignatureCapture = true;
        }

        protected override void CreatePort() => Port.CreateHid(_usbVendorId, _usbProductId);
    }
}
