/*
 * Drives an Ingenico terminal through an RBA wrapper and reports every outcome through HasError,
 * ErrorMessage and Status. ConfigurePinPad must run first: it builds a serial or USB wrapper,
 * fills the EMV capability tables from the config and connects. StartPayment resets a
 * ManualResetEvent. Device callbacks for card data, signature and cancel later write Status
 * through SetStatus, which sets the event, and PollStatus waits on that event.
 * SendTransactionResponse and SendOffline then finish the flow.
 */
using QUAVONIX.Shell.Terminal.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi;
using QUAVONIX.Shell.Terminal.IngenicoApi.IngenicoECR;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Rba;
using QUAVONIX.Shell.Terminal.Models;
using TorveRia.Terminal.Contracts;
using TorveRia.Terminal.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;

namespace TorveRia.Terminal.Services
{
    public class IngenicoPinPad : IIngenicoPinPad
    {
        const int ComBaudRate = 115200;
        const string ComParity = "None";
        const float ComStopBits = 1;
        const int ComDataBits = 8;
        const int ComWriteReadTimeout = 10;
        const int UsbVendorID = 0x0B00;
        const int UsbProductID = 0x0074;

        /// <summary>
        /// Kept from the last ConfigurePinPad call and read later for the EMV flags, the fallback
        /// brands and the no-CVM limits.
        /// </summary>
        private PinPadConfig _config;
        private IngenicoRbaApi _ingenicoEcr;
        private PinPadActivityLog _logger;
        /// <summary>
        /// True after each ConfigurePinPad and cleared by the first StartPayment that follows, so
        /// only that call passes true to the wrapper.
        /// </summary>
        private bool _sendConfig;
        /// <summary>
        /// Signalled by every SetStatus and reset only by StartPayment. It starts signalled, so a
        /// poll before any payment returns at once. PollStatus waits on it, and the same object is
        /// the lock that guards Status.
        /// </summary>
        private ManualResetEvent _statusEvent;

        /// <summary>
        /// Tag values for an AID's TerminalCapability: the first is used where online PIN is off
        /// for that AID, the second where it is on.
        /// </summary>
        private const string NoOnlinePinTerminalCapabilities = "E0B8C8";
        private const string OnlinePinTerminalCapabilities = "E0F8C8";

        public IngenicoPinPad()
        {
            _logger = new PinPadActivityLog();
            _statusEvent = new ManualResetEvent(true);
        }

        public bool HasError { get; private set; }

        public string ErrorMessage { get; private set; }

        public object Status { get; private set; }

        /// <summary>
        /// Clearing also goes through SetStatus, so Status becomes null and the event is signalled.
        /// </summary>
        private void ClearError()
        {
            HasError = false;
            ErrorMessage = null;
            SetStatus(null);
        }

        /// <summary>
        /// Signals the event through SetStatus, so a caller blocked in PollStatus wakes and reads
        /// the error.
        /// </summary>
        private void SetError(string errorMessage, object status = null)
        {
            HasError = true;
            ErrorMessage = errorMessage;
            SetStatus(status);
        }


        /// <summary>
        /// Disposes any old wrapper before making a new one, then reruns the capability setup and
        /// marks the config to be sent. The config must not be null. A failed Connect sets the
        /// error but keeps the wrapper, so NotConnected, which tests only for null, no longer stops
        /// later calls.
        /// </summary>
        public void ConfigurePinPad(PinPadConfig config)
        {
            ClearError();

            if (_ingenicoEcr != null)
            {
                _ingenicoEcr.Dispose();
            }

            _config = config;

            // A COM-port config gets the serial IPP320 wrapper with the line settings above. Any
            // other config gets the USB Isc250 wrapper, which is the only one given
            // OnSignatureReceived.
            if (_config.IsComPort)
            {
                _ingenicoEcr = new IngenicoRbaIPP320(_config.ComPortName, OnCardDataReceived, OnCancel, OnDeviceStatusChange, ComBaudRate, ComParity, ComStopBits, ComDataBits, ComWriteReadTimeout, _logger);
            }
            else
            {
                _ingenicoEcr = new IngenicoRbaIsc250(OnCardDataReceived, OnCancel, OnSignatureReceived, OnDeviceStatusChange, UsbVendorID, UsbProductID, _logger);
            }

            _ingenicoEcr.IsPinBypassedAllowed = config.IsPinBypassedAllowed;
            _ingenicoEcr.OnEmvFallback += OnEmvFallback;
            // Fills the wrapper's own credit and debit tables in place, so this must follow the
            // wrapper's creation and the _config assignment.
            ApplyEmvTerminalCapabilities(_ingenicoEcr.EmvTerminalCapabilitiesCredit, _ingenicoEcr.EmvTerminalCapabilitiesDebit);

            _sendConfig = true;

            if (!_ingenicoEcr.Connect())
            {
                SetError("Connection to the device failed.");
            }
        }

        /// <summary>
        /// Works in two passes. The online-PIN map, when given, sets tags only for the AIDs it
        /// lists, in both tables; when it is empty, the fixed default table goes into both. For
        /// example, an entry for A0000000031010 whose value ParseBool reads as true gives that AID
        /// the online-PIN tags for credit and debit.
        /// </summary>
        protected void ApplyEmvTerminalCapabilities(Dictionary<string, TerminalCapability> emvTerminalCapabilitiesCredit, Dictionary<string, TerminalCapability> emvTerminalCapabilitiesDebit)
        {
            var emvOnlinePinCapabilityByAid = _config.EmvOnlinePinCapabilityByAid;

            if (string.IsNullOrEmpty(emvOnlinePinCapabilityByAid))
            {
                ApplyDefaultEmvTerminalCapabilities(emvTerminalCapabilitiesCredit);
                ApplyDefaultEmvTerminalCapabilities(emvTerminalCapabilitiesDebit);
            }
            else
            {
                var dict = StringHelpers.ParseDictionary(emvOnlinePinCapabilityByAid);

                foreach (var item in dict)
                {
                    emvTerminalCapabilitiesCredit[item.Key] = new TerminalCapability
                    {
                        Tags = StringHelpers.ParseBool(item.Value) ? OnlinePinTerminalCapabilities : NoOnlinePinTerminalCapabilities,
                    };

                    emvTerminalCapabilitiesDebit[item.Key] = new TerminalCapability
                    {
                        Tags = StringHelpers.ParseBool(item.Value) ? OnlinePinTerminalCapabilities : NoOnlinePinTerminalCapabilities,
                    };
                }
            }

            // The second pass touches the credit table only. Each entry with a non-empty value
            // replaces what the first pass stored for that AID with a capability that ReadConfig
            // builds from the value. The debit table keeps what the first pass wrote.
            var emvTerminalCapabilityForCreditByAid = _config.EmvTerminalCapabilityForCreditByAid;

            if (!string.IsNullOrEmpty(emvTerminalCapabilityForCreditByAid))
            {
                var dict = StringHelpers.ParseDictionary(emvTerminalCapabilityForCreditByAid);

                foreach (var item in dict)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        // US common debit AIDs, found by prefix, get their no-CVM limit from the
                        // config as NeedSignatureLimit, and their card type, before ReadConfig
                        // reads the value.
                        if (IsVisaUSCommonDebitAid(item.Key))
                        {
                            var terminalCap = new TerminalCapability
                            {
                                NeedSignatureLimit = GetEMVVisaCommonDebitNoCVMLimit(),
                                USCommonDebitCardType = "Visa",
                            };
                            terminalCap.ReadConfig(item.Value);
                            emvTerminalCapabilitiesCredit[item.Key] = terminalCap;
                        }
                        else if (IsMasterCardUSCommonDebitAid(item.Key))
                        {
                            var terminalCap = new TerminalCapability
                            {
                                NeedSignatureLimit = GetEMVMasterCardCommonDebitNoCVMLimit(),
                                USCommonDebitCardType = "MasterCard",
                            };
                            terminalCap.ReadConfig(item.Value);
                            emvTerminalCapabilitiesCredit[item.Key] = terminalCap;
                        }
                        else
                        {
                            var terminalCap = new TerminalCapability();
                            terminalCap.ReadConfig(item.Value);
                            emvTerminalCapabilitiesCredit[item.Key] = terminalCap;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both AID checks test by prefix, so a longer AID that starts with these digits also
        /// matches.
        /// </summary>
        public bool IsMasterCardUSCommonDebitAid(string aid)
        {
            return aid.StartsWith("A0000000042203");
        }

        public bool IsVisaUSCommonDebitAid(string aid)
        {
            return aid.StartsWith("A0000000980840");
        }

        public decimal GetEMVVisaCommonDebitNoCVMLimit()
        {
            return _config.EmvVisaCommonDebitNoCVMLimit;
        }

        public decimal GetEMVMasterCardCommonDebitNoCVMLimit()
        {
            return _config.EmvMasterCardCommonDebitNoCVMLimit;
        }

        /// <summary>
        /// Writes nine fixed AIDs: two with the no-online-PIN tags and seven with the online-PIN
        /// tags. A0000000980840 is also marked as Visa common debit, and A0000000033010 gets a
        /// signature limit of 0. Existing entries for these keys are overwritten.
        /// </summary>
        private void ApplyDefaultEmvTerminalCapabilities(Dictionary<string, TerminalCapability> emvTerminalCapabilities)
        {
            emvTerminalCapabilities["A0000001523010"] = new TerminalCapability { Tags = NoOnlinePinTerminalCapabilities };

            emvTerminalCapabilities["A00000002501"] = new TerminalCapability { Tags = NoOnlinePinTerminalCapabilities };

            emvTerminalCapabilities["A0000000031010"] = new TerminalCapability { Tags = OnlinePinTerminalCapabilities };

            emvTerminalCapabilities["A0000000032010"] = new TerminalCapability { Tags = OnlinePinTerminalCapabilities };

            emvTerminalCapabilities["A0000000980840"] = new TerminalCapability { Tags = OnlinePinTerminalCapabilities, USCommonDebitCardType = "Visa" };

            emvTerminalCapabilities["A0000000033010"] = new TerminalCapability { Tags = OnlinePinTerminalCapabilities, NeedSignatureLimit = 0 };

            emvTerminalCapabilities["A0000000041010"] = new TerminalCapability { Tags = OnlinePinTerminalCapabilities };

            emvTerminalCapabilities["A0000000043060"] = new TerminalCapability { Tags = OnlinePinTerminalCapabilities };

            emvTerminalCapabilities["A0000000042203"] = new TerminalCapability { Tags = OnlinePinTerminalCapabilities };
        }

        /// <summary>
        /// Cancel stays false unless a brand list is configured and the detected brand does not
        /// occur in it. The test is a case-insensitive substring search: with the list
        /// "Visa,MasterCard", a detected "visa" is found and fallback goes ahead, while a brand not
        /// contained in the text cancels it.
        /// </summary>
        private void OnEmvFallback(string accountNumber, out bool cancel)
        {
            cancel = false;
            var brand = CardDetection.DetectCardType(accountNumber);

            if (_config != null && _config.EmvFallbackEnabledBrands != null)
            {
                if (_config.EmvFallbackEnabledBrands.IndexOf(brand, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    cancel = true;
                }
            }
        }

        private void OnDeviceStatusChange(DeviceStatus currentStatus, string textOnTheScreen)
        {
        }

        /// <summary>
        /// The enum name becomes the ErrorStatus code and the comment becomes the error message;
        /// SetError signals the event, so PollStatus returns this status.
        /// </summary>
        private void OnCancel(CancelReasons reason, string comment)
        {
            SetError(comment, new ErrorStatus { Code = reason.ToString() });
        }

        /// <summary>
        /// If parsing fails, ParseSwipeString has already set the error and signalled the event, so
        /// this method only returns. Otherwise the PIN, key and EMV fields from the device are
        /// copied onto the parsed card, which is then published as Status.
        /// </summary>
        private void OnCardDataReceived(string swipeString, string pin, string ksi, string deviceId, string encryptCounter,
            bool contactlessPayment, bool emvPayment, string emvData,
            string taKeyId, string taEncryptedBlock, bool isPinBypassed)
        {
            var cardResponse = ParseSwipeString(swipeString);

            if (cardResponse == null)
            {
                return;
            }

            cardResponse.Pin = pin;
            cardResponse.Ksi = ksi;
            cardResponse.DeviceId = deviceId;
            cardResponse.EncryptCounter = encryptCounter;
            cardResponse.IsContactlessPayment = contactlessPayment;
            cardResponse.IsEmvPayment = emvPayment;
            cardResponse.EmvData = emvData;
            cardResponse.TaKeyId = taKeyId;
            cardResponse.TaEncryptedBlock = taEncryptedBlock;
            cardResponse.IsPinBypassed = isPinBypassed;

            SetStatus(cardResponse);
        }

        /// <summary>
        /// The lock pairs with the timeout write in PollStatus so the two never interleave. Set
        /// runs after the value is stored, so the waiter sees the new status.
        /// </summary>
        private void SetStatus(object status)
        {
            lock (_statusEvent)
                Status = status;
            _statusEvent.Set();
        }

        private void OnSignatureReceived(byte[] signatureByteArray, byte[] bigSignatureByteArray)
        {
            SetStatus(new SignatureResponse { Code = "Signature", SignatureImage = GetSignatureBase64String(signatureByteArray), BigSignatureImage = GetSignatureBase64String(bigSignatureByteArray) });
        }

        /// <summary>
        /// ImageConverter decodes the raw bytes into an Image, which is then saved as GIF, so the
        /// base64 text always carries GIF data whatever format the device sent.
        /// </summary>
        private string GetSignatureBase64String(byte[] imageByteArray)
        {
            ImageConverter converter = new ImageConverter();
            using (var img = (Image)converter.ConvertFrom(imageByteArray))
                return Convert.ToBase64String(ImageToByteArray(img));
        }

        private byte[] ImageToByteArray(Image imageIn)
        {
            using (var ms = new MemoryStream())
            {
                imageIn.Save(ms, ImageFormat.Gif);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Track 1 runs from the first '%' to the next '?', and track 2 from the first ';' to the
        /// next '?'. Number and expiry come from track 2 when it is present, otherwise from track
        /// 1. For ";1234567812345678=2512101?", '=' is at index 17, so the number is
        /// 1234567812345678 and the expiry is "12"+"25" = "1225": the two digit pairs after '='
        /// swap places. Any exception, such as one from a null swipe string or a short track, ends
        /// in ParsingError and null.
        /// </summary>
        private CardResponse ParseSwipeString(string swipeString)
        {
            var track1String = string.Empty;
            var track2String = string.Empty;
            var cardNumber = string.Empty;
            var expDate = string.Empty;
            var holderName = string.Empty;

            try
            {
                int iTrack;
                int iTrackEnd;

                iTrack = swipeString.IndexOf("%");

                if (iTrack != -1)
                {
                    iTrackEnd = swipeString.IndexOf("?", iTrack);

                    if (iTrackEnd != -1)
                    {
                        track1String = swipeString.Substring(iTrack, iTrackEnd - iTrack + 1);

                        // A track 1 that contains ';' or does not split into exactly three fields
                        // on '^' is dropped.
                        if (track1String.IndexOf(";") != -1)
                        {
                            track1String = "";
                        }

                        string[] trackFields = track1String.Split('^');

                        if (trackFields.Length != 3)
                        {
                            track1String = "";
                        }
                    }
                }

                iTrack = swipeString.IndexOf(";");

                if (iTrack != -1)
                {
                    iTrackEnd = swipeString.IndexOf("?", iTrack);

                    if (iTrackEnd != -1)
                    {
                        // Check for double-; encoding

                        track2String = swipeString.Substring(iTrack, iTrackEnd - iTrack + 1);
                        track2String = track2String.Replace(";;", ";");

                        // A track 2 that contains '%' or lacks '=' is dropped.
                        if (track2String.IndexOf("%") != -1)
                        {
                            track2String = "";
                        }

                        if (track2String.IndexOf("=") == -1)
                        {
                            track2String = "";
                        }
                    }
                }

                if (!string.IsNullOrEmpty(track2String))
                {
                    int iHasFieldSep;

                    iHasFieldSep = track2String.IndexOf("=");

                    if (iHasFieldSep > 0)
                    {
                        cardNumber = track2String.Substring(1, iHasFieldSep - 1);
                        expDate = track2String.Substring(iHasFieldSep + 3, 2) + track2String.Substring(iHasFieldSep + 1, 2);
                    }
                }
                else if (track1String != string.Empty)
                {
                    int iFrom;
                    int iTo;

                    iFrom = track1String.IndexOf("^");
                    iTo = track1String.IndexOf("^", iFrom + 1);

                    // For "%B1234567812345678^LAST/FIRST^2512101?", iFrom is 18, so the number is
                    // Substring(2,16), and the expiry after the second '^' is again "1225".
                    if (iFrom > 0 && iTo > 0)
                    {
                        cardNumber = track1String.Substring(2, iFrom - 2);
                        expDate = track1String.Substring(iTo + 3, 2) + track1String.Substring(iTo + 1, 2);
                    }
                }

                if (track1String != string.Empty)
                {
                    int iFrom;
                    int iTo;

                    iFrom = track1String.IndexOf("^");
                    iTo = track1String.IndexOf("^", iFrom + 1);

                    if (iFrom > 0 && iTo > 0)
                    {
                        // With a '/', the two name parts are swapped and joined by a space, so
                        // "LAST/FIRST" becomes "FIRST LAST". Without one, the field is only
                        // trimmed.
                        if (track1String.IndexOf("/") != -1)
                        {
                            string[] name = track1String.Substring(iFrom + 1, iTo - iFrom - 1).Split('/');
                            holderName = name.GetValue(1).ToString().Trim() + " " + name.GetValue(0).ToString().Trim();
                        }
                        else
                        {
                            holderName = track1String.Substring(iFrom + 1, iTo - iFrom - 1).Trim();
                        }
                    }
                }
            }
            catch
            {
                ParsingError();
                return null;
            }

            // This check requires track 2, so a swipe that yields data only through track 1 ends
            // as a parsing error.
            if (!CheckObtainedCardInfo(cardNumber, expDate, track2String))
            {
                ParsingError();
                return null;
            }

            var cardType = CardDetection.DetectCardType(cardNumber);

            var cardResponse = new CardResponse
            {
                Code = "Parse",
                CardTrack1 = track1String,
                CardTrack2 = track2String,
                CardNumber = cardNumber,
                CardExpDate = expDate,
                CardHolderName = holderName,
                CardType = cardType
            };

            return cardResponse;
        }

        private void ParsingError()
        {
            _logger.WriteToEventLog("(abs#12) ParsingError");
            SetError("Error parsing card information.");
        }

        protected virtual bool CheckObtainedCardInfo(string cardNumber, string cardExpDate, string cardTrack2)
        {
            if (string.IsNullOrEmpty(cardNumber) || string.IsNullOrEmpty(cardExpDate) || string.IsNullOrEmpty(cardTrack2))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the last error first. If an EMV flow is under way, the device is told to clear
        /// its screen and error before it goes offline.
        /// </summary>
        public void SendOffline(int delayInSeconds)
        {
            if (NotConnected())
            {
                return;
            }

            ClearError();

            if (_ingenicoEcr.EmvFlowStarted)
            {
                _ingenicoEcr.SendEmvTransactionResponse(TransactionResponse.ClearScreenAndError);
            }

            _ingenicoEcr.SendOffline(delayInSeconds);
        }

        /// <summary>
        /// Leaves the error and Status as they are. With force set, the request is always sent;
        /// otherwise the wrapper's IfRequired variant decides. The signature itself arrives later
        /// through OnSignatureReceived.
        /// </summary>
        public void SendSignatureRequest(bool force, int width, int height, float scaleRatio)
        {
            if (NotConnected())
            {
                return;
            }

            if (force)
            {
                _ingenicoEcr.SendSignatureRequest(width, height, scaleRatio);
            }
            else
            {
                _ingenicoEcr.SendSignatureRequestIfRequired(width, height, scaleRatio);
            }
        }

        /// <summary>
        /// An earlier error, such as a cancel or a parse failure, ends the call here and keeps that
        /// error. The EMV path runs when a flow has started or emvData is given; the other path
        /// sends the response and reports it unchanged. Going offline always uses a 3-second delay.
        /// </summary>
        public void SendTransactionResponse(TransactionResponse transactionResponse, string emvData, bool goOffline)
        {
            if (NotConnected())
            {
                return;
            }

            if (HasError)
            {
                if (goOffline)
                {
                    _ingenicoEcr.SendOffline(3);
                }

                return;
            }

            if (_ingenicoEcr.EmvFlowStarted || !string.IsNullOrEmpty(emvData))
            {
                _ingenicoEcr.SendEmvTransactionResponse(transactionResponse, emvData);

                // A host decline is reported as it stands; only an approval needs the card's final
                // answer.
                if (transactionResponse != TransactionResponse.Approved)
                {
                    SetStatus(new TransactionStatus { Code = "Processed", TransactionResponse = (int)transactionResponse });

                    if (goOffline)
                    {
                        _ingenicoEcr.SendOffline(3);
                    }

                    return;
                }

                // Waits for the card's own decision. A decline after an approval is reported with
                // its code and with a message chosen by whether the port is still open.
                _ingenicoEcr.WaitResponse();
                var cardResponse = _ingenicoEcr.CardResponse;

                if (cardResponse != TransactionResponse.Approved)
                {
                    // An error recorded during the wait, for example by OnCancel, stays as Status
                    // and is not replaced.
                    if (!HasError)
                    {
                        if (_ingenicoEcr.IsPortOpen)
                        {
                            SetStatus(new TransactionStatus { Code = "Processed", TransactionResponse = (int)cardResponse, StatusMessage = "DECLINED BY 2ND GENERATE AC" });
                        }
                        else
                        {
                            SetStatus(new TransactionStatus { Code = "Processed", TransactionResponse = (int)cardResponse, StatusMessage = "PIN Pad communication error" });
                        }
                    }
                }
                else
                {
                    SetStatus(new TransactionStatus { Code = "Processed", TransactionResponse = (int)cardResponse });
                }
            }
            else
            {
                _ingenicoEcr.SendTransactionResponse(transactionResponse);
                SetStatus(new TransactionStatus { Code = "Processed", TransactionResponse = (int)transactionResponse });
            }

            if (goOffline)
            {
                _ingenicoEcr.SendOffline(3);
            }
        }

        public void StartPayment(PaymentType paymentType, TransactionType transactionType, decimal amount)
        {
            if (NotConnected())
            {
                return;
            }

            // Order matters: ClearError signals the event, so Reset must come after it, or the
            // next PollStatus would return at once with a null Status.
            ClearError();
            _statusEvent.Reset();
            _ingenicoEcr.StartPayment(paymentType, transactionType, amount, _config.IsEmvEnabled, _config.IsEmvCardsAllowed, _sendConfig);
            _sendConfig = false;
        }

        /// <summary>
        /// Waits timeoutInSeconds * 1000 milliseconds, so 30 gives 30000, for a status or error set
        /// since StartPayment; a timeout of zero checks without waiting. The event is not reset
        /// here, so later polls return at once with the same Status.
        /// </summary>
        public void PollStatus(int timeoutInSeconds)
        {
            if (NotConnected())
            {
                return;
            }

            // On timeout with no status, reports "Wait"; this write does not signal the event. The
            // lock keeps a status that arrives meanwhile from being overwritten.
            if (!_statusEvent.WaitOne(timeoutInSeconds * 1000))
            {
                lock (_statusEvent)
                    if (Status == null)
                        Status = new ErrorStatus { Code = "Wait" };
            }
        }

        private bool NotConnected()
        {
            if (_ingenicoEcr == null)
            {
                SetError("Device is not connected.");
                return true;
            }

            return false;
        }
    }
}
