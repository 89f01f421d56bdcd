/*
 * Claims one of the four OPOS devices, the line display, card reader, PIN pad or signature
 * capture, within ClaimTimeout, and returns the device's result code unchanged. When subscribing,
 * the device's events are wired to the handlers before the claim. The _subscribed set keeps that
 * wiring to once per device type across all calls. Only a successful claim goes on to set the
 * device's binary conversion.
 */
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

        /// <summary>
        /// Device types whose events are already wired; nothing in this method removes an entry, so
        /// a device claimed again after a release is not wired twice.
        /// </summary>
        private static readonly HashSet<CcoTypes> _subscribed = new HashSet<CcoTypes>();

        /// <summary>
        /// Claims the device within ClaimTimeout and sets its binary conversion. With subscribe,
        /// the device's OPOS events are connected to the On… raisers, once per device.
        /// </summary>
        private static int Claim(CcoTypes type, bool subscribe)
        {
            // The && means only a subscribing call adds the type, so a plain claim still leaves a
            // later subscribing claim free to wire the events; Add gives false for a type already
            // in the set, which would otherwise get every handler added again and each event
            // raised twice.
            var hook = subscribe && _subscribed.Add(type);
            int result;
            switch (type)
            {
                case CcoTypes.CcoTypeLineDisplay:
                    if (hook)
                    {
                        LineDisplay.StatusUpdateEvent += OnLineDisplayStatusUpdated;
                        LineDisplay.DirectIOEvent += OnLineDisplayDirectIo;
                        LineDisplay.ErrorEvent += OnDeviceError;
                    }
                    // The same pattern is repeated for each device: its handlers first, then
                    // ClaimDevice, whose code is checked against EReady below.
                    result = LineDisplay.ClaimDevice(ClaimTimeout);
                    break;
                case CcoTypes.CcoTypeMsr:
                    if (hook)
                    {
                        Msr.StatusUpdateEvent += OnMsrStatusUpdated;
                        Msr.DataEvent += OnMsrDataRecieved;
                        Msr.DirectIOEvent += OnMsrDirectIo;
                        Msr.ErrorEvent += OnMsrErrorOccured;
                    }
                    result = Msr.ClaimDevice(ClaimTimeout);
                    break;
                case CcoTypes.CcoTypePinPad:
                    if (hook)
                    {
                        PinPad.StatusUpdateEvent += OnPinPadStatusUpdated;
                        PinPad.DataEvent += OnPinPadDataRecieved;
                        PinPad.DirectIOEvent += OnPinPadDirectIo;
                        PinPad.ErrorEvent += OnPinPadErrorOccured;
                    }
                    result = PinPad.ClaimDevice(ClaimTimeout);
                    break;
                case CcoTypes.CcoTypeSigCap:
                    if (hook)
                    {
                        SigCap.StatusUpdateEvent += OnSigCapStatusUpdated;
                        SigCap.DataEvent += OnSigCapDataRecieved;
                        SigCap.DirectIOEvent += OnSigCapDirectIo;
                        SigCap.ErrorEvent += OnSigCapErrorOccured;
                    }
                    result = SigCap.ClaimDevice(ClaimTimeout);
                    break;
                // An unknown type is neither claimed nor configured, though with subscribe it has
                // already been added to _subscribed.
                default:
                    return EFailure;
            }
            // A failed claim skips the conversion setting and its code goes back to the caller as
            // it is.
            if (result == EReady)
            {
                // Signature capture is the only device set to nibble conversion; every other
                // device gets none.
                SetBinaryConversion(type, type == CcoTypes.CcoTypeSigCap ? BinaryConversionNibble : BinaryConversionNone);
            }
            return result;
        }
    }
}
