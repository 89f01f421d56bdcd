using System.Collections.Generic;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public static partial class IngenicoPa
    {
        /// <summary>
        /// The signature control reads the point array in nibble form (see SignProc); the other
        /// devices take their data as it is.
        /// </summary>
        private const int BinaryConversionNone = 0;
        private const int BinaryConversionNibble = 1;

        private static readonly HashSet<CcoTypes> Subscribed = new HashSet<CcoTypes>();

        /// <summary>
        /// Claims the device within ClaimTimeout and sets its binary conversion. With subscribe,
        /// the device's OPOS events are connected to the On… raisers, once per device.
        /// </summary>
        private static int Claim(CcoTypes type, bool subscribe)
        {
            if (subscribe && Subscribed.Add(type))
            {
                switch (type)
                {
                    case CcoTypes.CcoTypeLineDisplay:
                        LineDisplay.StatusUpdateEvent += OnLineDisplayStatusUpdated;
                        LineDisplay.DirectIOEvent += OnLineDisplayDirectIo;
                        LineDisplay.ErrorEvent += OnDeviceError;
                        break;
                    case CcoTypes.CcoTypeMsr:
                        Msr.StatusUpdateEvent += OnMsrStatusUpdated;
                        Msr.DataEvent += OnMsrDataRecieved;
                        Msr.DirectIOEvent += OnMsrDirectIo;
                        Msr.ErrorEvent += OnMsrErrorOccured;
                        break;
                    case CcoTypes.CcoTypePinPad:
                        PinPad.StatusUpdateEvent += OnPinPadStatusUpdated;
                        PinPad.DataEvent += OnPinPadDataRecieved;
                        PinPad.DirectIOEvent += OnPinPadDirectIo;
                        PinPad.ErrorEvent += OnPinPadErrorOccured;
                        break;
                    case CcoTypes.CcoTypeSigCap:
                        SigCap.StatusUpdateEvent += OnSigCapStatusUpdated;
                        SigCap.DataEvent += OnSigCapDataRecieved;
                        SigCap.DirectIOEvent += OnSigCapDirectIo;
                        SigCap.ErrorEvent += OnSigCapErrorOccured;
                        break;
                }
            }

            int result;
            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    result = LineDisplay.ClaimDevice(ClaimTimeout);
                    break;
                case CcoTypes.CcoTypeMsr:
                    result = Msr.ClaimDevice(ClaimTimeout);
                    break;
                case CcoTypes.CcoTypePinPad:
                    result = PinPad.ClaimDevice(ClaimTimeout);
                    break;
                case CcoTypes.CcoTypeSigCap:
                    result = SigCap.ClaimDevice(ClaimTimeout);
                    break;
                default:
                    return EFailure;
            }
            if (result == EReady)
            {
                SetBinaryConversion(type, type == CcoTypes.CcoTypeSigCap ? BinaryConversionNibble : BinaryConversionNone);
            }
            return result;
        }
    }
}
