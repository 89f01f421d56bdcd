/*
 * Runs card payments on a PIN pad through IngenicoPa. It shows prompts and forms, reads swiped,
 * chip and PIN input, and passes card data and signatures to the host through base-class events.
 * The constructor only attaches the caller's callbacks, so IngePaSubscribe must attach the device
 * handlers before events arrive. StartPayment then sets per-transaction state and shows the pay
 * form. From there device events drive the flow: swipes go through MsrDataProcess, debit continues
 * in OnPinPadDataRecieved, and chip insertion starts EMV over DirectIO, whose AC1/ARQC/AC2 events
 * pass tags upward. Host replies come back through SendTransactionResponse or
 * SendEmvTransactionResponse, and shared flags such as PaymentStarted, ChipError and
 * EmvToMsrFallback link these handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Utils;
using OposMSR_CCO;
using OposPINPad_CCO;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public class IngenicoUiaApi : IngenicoApiBase, IPinPadApi
    {
        /// <summary>
        /// Failed reads and PIN entries counted by CheckAttempts. It is reset only by
        /// CheckAttempts(false) after ProcessCardData succeeds, so once past 2 every later failure
        /// keeps showing the cashier message.
        /// </summary>
        private int _attempts;
        /// <summary>
        /// Swipe failures counted by MsrDataProcess. It goes back to zero after the third failure's
        /// message or on a good read, so the messages cycle: Try Again, Try Again, Hand Card.
        /// </summary>
        private int _errorCount;

        private readonly PinPadActivityLog _logger;
        private readonly SignProc _signCapturer;
        /// <summary>
        /// SendSignature held as an Action so OnSigCapDataRecieved can queue it with
        /// Dispatcher.BeginInvoke instead of building the image inside the device event.
        /// </summary>
        private readonly Action _sendSignature;

        /// <summary>
        /// Set by OnAc2Received once "Use Mag Stripe" is shown. The next ReStartPayment then leaves
        /// that message on screen instead of redrawing the pay form, and clears the flag.
        /// </summary>
        private bool _msrFallbackScreen;
        /// <summary>
        /// Tracks chip insert and remove as reported by OnMsrDirectIo; Wait4Processing reads it to
        /// decide whether to ask for card removal.
        /// </summary>
        private bool _cardInserted;

        protected int DisplayCharsWidth = 21;

        /// <summary>
        /// Only attaches the callbacks and hands the logger to IngenicoPa; no device handler is
        /// attached here, so IngePaSubscribe must be called before any card events are handled.
        /// </summary>
        public IngenicoUiaApi(CardDataReceived cardDataReceived,
                    TransactionCanceled canceled,
                    SignatureReceived signatureReceived,
                    DeviceStatusChanged statusChanged,
                    PinPadActivityLog logger)
        {
            SupportsSignatureCapture = true;
            _logger = logger;
            IngenicoPa.ActLogger = _logger;
            OnCardDataReceived += cardDataReceived;
            OnCancel += canceled;
            OnSignatureReceived += signatureReceived;
            OnDeviceStatusChange += statusChanged;
            _sendSignature = SendSignature;
            _signCapturer = new SignProc();
            _logger.WriteToEventLog("(uiaEcr1) UIA IngenicoECR Constructor 1");
        }

        /// <summary>
        /// Does no device work and always reports success.
        /// </summary>
        public bool Connect()
        {
            return true;
        }

        public void Disconnect()
        {
        }

        public void SendReset()
        {
            ClearState();
        }

        /// <summary>
        /// Clears transaction state before calling AttScreen, so no stale card data survives into
        /// the next payment.
        /// </summary>
        public override void SendOffline()
        {
            ClearState();
            IngenicoPa.AttScreen();
        }

        /// <summary>
        /// The wait runs on a background thread so the caller, often a device event handler, is not
        /// blocked. Any error is logged, not rethrown. For example, delayInSeconds 3 sleeps 3000 ms
        /// and then calls SendOffline().
        /// </summary>
        public override void SendOffline(int delayInSeconds)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    Thread.Sleep(1000 * delayInSeconds);
                    SendOffline();
                }
                catch (Exception ex)
                {
                    _logger.WriteToEventLog($"(IngenicoPa) SendOffline error ={ex.Message}");
                }
                                                             })
            {
                IsBackground = true
            };
            thread.Start();
        }

        public void AddTextLine(string text)
        {
        }

        public void ClearTextLines()
        {
        }

        /// <summary>
        /// Pumps the UI for about 1.5 s (WaitUi(15)) so the previous message stays readable, then
        /// redraws the pay form. The en-US "n" format turns 1234.5 into "1,234.50".
        /// </summary>
        public void ReStartPayment()
        {
            if (!_msrFallbackScreen)
            {
                WaitUi(15);
                IngenicoPa.ShowForm("ca_pay.K3Z", IngenicoPa.PleaseSwipe, "TRANSACTION AMOUNT: $" + TransactionAmount.ToString("n", new CultureInfo("en-US")));
            }
            _msrFallbackScreen = false;
        }

        public override void Wait4Processing()
        {
            // On a credit or split return paid by chip with the card still inserted, asks for
            // removal and waits about 2 s before the processing screen.
            if (IsCreditSplitReturn() && EmvPayment && _cardInserted)
            {
                IngenicoPa.ShowForm("msg.k3z", "Please remove card");
                WaitUi(20);
            }
            IngenicoPa.Processing();
        }

        /// <summary>
        /// The EMV flags are reset and the form shown before the payment is recorded. If ShowForm
        /// fails, the method returns early with the MSR already enabled, while PaymentStarted,
        /// TransactionAmount and the fallback state keep their earlier values.
        /// </summary>
        public void StartPayment(PaymentType paymType, TransactionType tType, decimal amount, bool enableEmv, bool allowEmvCards, bool sendConfig)
        {
            _logger.WriteToEventLog($"(uiaEcr14) Send_PaymentType PaymType ={paymType}, amount = {amount}");
            TransactionType = tType;
            _msrFallbackScreen = false;
            IngenicoPa.Msr.DeviceEnabled = true;

            EmvIsRequiredSignature = false;
            EmvFlowStarted = false;
            NeedRemoveCard = false;
            IngenicoPa.FlowStarted = true;
            IngenicoPa.EnableEmv = enableEmv;
            var errorCode = IngenicoPa.ShowForm("ca_pay.K3Z", IngenicoPa.PleaseSwipe, "TRANSACTION AMOUNT: $" + amount.ToString("n", new CultureInfo("en-US")));
            if (errorCode != 0)
            {
                _logger.WriteToEventLog($"(uiaEcr14) ErrorCode ={errorCode}");
                return;
            }
            // Only Debit and Credit are copied; any other value leaves PaymentType as it was.
            switch (paymType)
            {
                case PaymentType.Debit:
                    PaymentType = PaymentType.Debit;
                    break;
                case PaymentType.Credit:
                    PaymentType = PaymentType.Credit;
                    break;
            }
            TransactionAmount = amount;
            EmvFallbackCount = 0;
            ChipError = false;
            EmvToMsrFallback = false;
            AllowEmvCards = allowEmvCards;
            PaymentStarted = true;
        }

        /// <summary>
        /// Does nothing when stop is false. When true, it disables the MSR and ends the payment
        /// before clearing state.
        /// </summary>
        public void CancelOperation(bool stop)
        {
            if (stop)
            {
                IngenicoPa.AttScreen();
                IngenicoPa.Msr.DeviceEnabled = false;
                PaymentStarted = false;
                ClearState();
            }
        }

        public void SendDisplayCustomFormRequest(string formName)
        {
        }

        public void SendCommand(string strCommand)
        {
        }

        public void SendCommand(decimal code)
        {
        }

        /// <summary>
        /// Goes back offline automatically only for Declined. Approved and UnableToGoOnline leave
        /// the result on screen.
        /// </summary>
        public void SendTransactionResponse(Interfaces.TransactionResponse tranResponse)
        {
            SendTransactionResponse(tranResponse, tranResponse == Interfaces.TransactionResponse.Declined);
        }
        public void SendTransactionResponse(Interfaces.TransactionResponse tranResponse, bool goOffline)
        {
            // Any response other than Approved, including UnableToGoOnline, is shown and logged as
            // "Declined".
            var responseCodeString = tranResponse == Interfaces.TransactionResponse.Approved ? "Approved" : "Declined";

            var ss = String.Format("TerminalSerialNumber = {0}, TransactionNumber = {1}, Date{2:yyMMdd}, {3}", TerminalSerialNumber, TransactionNumber, DateTime.Now, responseCodeString);
            _logger.WriteToEventLog($"(uiaEcr15) Send_TransResponce {ss}");
            IngenicoPa.ShowForm("msg.k3z", responseCodeString);
            if (goOffline)
                SendOffline(3);
        }

        public void SendEmvTransactionResponse(Interfaces.TransactionResponse tranResponse, string emvData)
        {
            // Credit and split returns were already settled at AC1 (see OnAc1Received), so no host
            // tags go to the card. The result is shown and the terminal goes offline after 3 s.
            // Unless the host was unreachable, the flags are set so that removing the card also
            // leads back offline.
            if (IsCreditSplitReturn())
            {
                SendTransactionResponse(tranResponse, false);
                if (tranResponse != Interfaces.TransactionResponse.UnableToGoOnline)
                {
                    OfflineAfterCardRemoved = true;
                    PaymentStarted = false;
                    ChipError = false;
                }
                SendOffline(3);
                return;
            }

            _logger.WriteToEventLog("(ecr#15) SendEmvTransResponse");
            var sb = new StringBuilder();
            // With host data, the TLV is parsed and only the tags listed in AuthResEmvTags are
            // forwarded, in the order GetTagSequence gives. Each is written as
            // "T<tag>:<length>:h<value>" after an Fs character.
            if (!string.IsNullOrEmpty(emvData))
            {
                List<Tuple<string, string, string>> tagList = TlvUtils.ParseTlv(emvData);
                if (tagList.Count > 0)
                    foreach (Tuple<string, string, string> tagTuple in TlvUtils.GetTagSequence(tagList, AuthResEmvTags))
                    {
                        sb.Append((char)Fs);
                        sb.AppendFormat("T{0}:{1}:h{2}", tagTuple.Item1, tagTuple.Item2, tagTuple.Item3);
                    }
            }
            else
            {
                // Without host data, a fixed tag string is chosen per response. A response not
                // listed in the switch sends only the Fs characters.
                sb.Append((char)Fs);
                switch (tranResponse)
                {
                    case Interfaces.TransactionResponse.Approved:
                        sb.Append("T8A:02:h3030");
                        break;
                    case Interfaces.TransactionResponse.Declined:
                        sb.Append("T8A:02:h3035");
                        break;
                    case Interfaces.TransactionResponse.UnableToGoOnline:
                        sb.Append("T8A:02:h5A33");
                        sb.Append((char)Fs);
                        sb.Append("T9F10:05:h0000000001");
                        break;
                }
            }
            // The closing Fs ends the message. For example, Approved with no host data gives Fs,
            // "T8A:02:h3030", Fs.
            sb.Append((char)Fs);

            // The same DioSmartcard DirectIO call is used with flag 0 in StartEmv and 21 in
            // ResumeEmv; here flag 4 goes with the response message.
            var flag = 4;
            string str1 = sb.ToString();
            IngenicoPa.Msr.DirectIO((int)DirectIoFunctions.DioSmartcard, ref flag, ref str1);

            // A decline of an online-PIN chip payment that carried host data ends the payment
            // here. CardResponse is stored for every response.
            if (tranResponse == Interfaces.TransactionResponse.Declined && !string.IsNullOrEmpty(emvData) && OnlinePin)
            {
                PaymentStarted = false;
            }
            CardResponse = tranResponse;
        }

        public void SendSignatureRequestIfRequired(int sigwidth, int sigheight, float scaleratio)
        {
            if (IsRequiredSignatureCapture)
                SendSignatureRequest(sigwidth, sigheight, scaleratio);
        }

        /// <summary>
        /// The signature handlers are re-attached before each capture (remove then add), so exactly
        /// one copy of each is attached. Returns pause 1.5 s before capture starts. A non-zero
        /// result from BeginCapture is only logged.
        /// </summary>
        public void SendSignatureRequest(int sigwidth, int sigheight, float scaleratio)
        {
            _logger.WriteToEventLog("(uiaEcr16) Send_SignatureRequest");
            if (SupportsSignatureCapture)
            {
                IngenicoPa.ResetSigCap();
                SigCapReSubscribe();
                _signCapturer.SetRatio(sigwidth, sigheight, scaleratio);
                if (TransactionType == Interfaces.TransactionType.Return)
                {
                    Thread.Sleep(1500);
                }
                var ret = IngenicoPa.BeginCapture("EDYNASIGN1.k3z", "Please sign below and press 'Enter'", "TRANSACTION AMOUNT: $" + TransactionAmount.ToString("n", new CultureInfo("en-US")));
                if (ret != 0)
                {
                    _logger.WriteToEventLog("(uiaEcr16) SignatureRequest Error " + ret);
                }
            }
        }

        public void SendStopSignatureCaptureProcess()
        {
            _logger.WriteToEventLog("(uiaEcr17) Send_StopSignatureCaptureProcess");
            IngenicoPa.EndCapture();
        }

        /// <summary>
        /// Always reads false; assigned values are discarded.
        /// </summary>
        public bool DeviceIsInOperation
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Runs on the finalizer thread. Clear shows the AttScreen and resets card state before
        /// IngenicoPa is released.
        /// </summary>
        ~IngenicoUiaApi()
        {
            _logger.WriteToEventLog("(uiaEcr30) ~IngenicoECR()");
            Clear();
            IngenicoPa.Release();
        }

        /// <summary>
        /// showAttScreen is passed to CLearAll. MsrDataProcess passes false so the error message it
        /// shows next is not replaced.
        /// </summary>
        public void Clear(bool showAttScreen = true)
        {
            IngenicoPa.CLearAll(showAttScreen);
            ClearCardData();
            EmvPayment = false;
            TransactionType = Interfaces.TransactionType.Undefined;
            PaymentType = PaymentType.Undefined;
            EmvFlowStarted = false;
        }

        /// <summary>
        /// A track 1 counts as valid when it is longer than 17 characters and contains '%', '^' and
        /// '?'. An invalid value is erased so it is never sent to the host.
        /// </summary>
        private bool CheckTrack1()
        {
            Track1IsReady = !string.IsNullOrEmpty(Track1) &&
                            Track1.Length > 17 &&
                            Track1.IndexOf('%') != -1 &&
                            Track1.IndexOf('^') != -1 &&
                            Track1.IndexOf('?') != -1;
            if (!Track1IsReady)
            {
                Track1 = string.Empty;
                // Debit proceeds on track 2 and the PIN, so a missing track 1 is still counted as
                // ready when track 2 is.
                if (PaymentType == PaymentType.Debit && Track2IsReady)
                    Track1IsReady = true;
            }
            return Track1IsReady;
        }

        /// <summary>
        /// A track 2 counts as valid when it is longer than 11 characters and contains ';', '=' and
        /// '?'. For example, a 14-character ";1234567890=1?" passes, and anything failing is
        /// erased.
        /// </summary>
        private bool CheckTrack2()
        {
            Track2IsReady = !string.IsNullOrEmpty(Track2) &&
                            Track2.Length > 11 &&
                            Track2.IndexOf(';') != -1 &&
                            Track2.IndexOf('=') != -1 &&
                            Track2.IndexOf('?') != -1;
            if (!Track2IsReady)
            {
                Track2 = string.Empty;
            }
            return Track2IsReady;
        }

        /// <summary>
        /// Each handler is removed before it is added, so repeated calls leave one copy attached.
        /// Pin pad errors and general device errors share OnDeviceError. MSR errors go through
        /// OnMsrDeviceError, which also counts a failed attempt.
        /// </summary>
        public void IngePaSubscribe()
        {
            IngenicoPa.MsrDirectIoHappened -= OnMsrDirectIo;
            IngenicoPa.MsrDirectIoHappened += OnMsrDirectIo;
            IngenicoPa.MsrDataRecieved -= OnMsrDataRecieved;
            IngenicoPa.MsrDataRecieved += OnMsrDataRecieved;
            IngenicoPa.PinPadDataRecieved -= OnPinPadDataRecieved;
            IngenicoPa.PinPadDataRecieved += OnPinPadDataRecieved;
            IngenicoPa.PinPadDirectIoHappened -= OnPinPadDirectIo;
            IngenicoPa.PinPadDirectIoHappened += OnPinPadDirectIo;
            IngenicoPa.MsrErrorOccured -= OnMsrDeviceError;
            IngenicoPa.MsrErrorOccured += OnMsrDeviceError;
            IngenicoPa.PinPadErrorOccured -= OnDeviceError;
            IngenicoPa.PinPadErrorOccured += OnDeviceError;
            IngenicoPa.DeviceErrorOccured -= OnDeviceError;
            IngenicoPa.DeviceErrorOccured += OnDeviceError;
            SigCapReSubscribe();
        }

        public void SigCapReSubscribe()
        {
            IngenicoPa.SigCapDataRecieved -= OnSigCapDataRecieved;
            IngenicoPa.SigCapDataRecieved += OnSigCapDataRecieved;
            IngenicoPa.SigCapDirectIoHappened -= OnSigCapDirectIoHappened;
            IngenicoPa.SigCapDirectIoHappened += OnSigCapDirectIoHappened;
        }

        /// <summary>
        /// Unlike IngePaSubscribe, this adds without removing first, so each call adds another
        /// invocation of the handlers; MsrUnSubscribe removes one.
        /// </summary>
        public void MsrSubscribe()
        {
            IngenicoPa.MsrDirectIoHappened += OnMsrDirectIo;
            IngenicoPa.MsrDataRecieved += OnMsrDataRecieved;
        }

        public void MsrUnSubscribe()
        {
            IngenicoPa.MsrDirectIoHappened -= OnMsrDirectIo;
            IngenicoPa.MsrDataRecieved -= OnMsrDataRecieved;
        }

        private void OnPinPadDirectIo(int eventnumber, ref int pdata, ref string pstring)
        {
            _logger.WriteToEventLog($"PinPad directIO resieved with eventnumber = {eventnumber}, pdata = {pdata}, pstring = {pstring}");
        }

        /// <summary>
        /// Status 1 means the PIN was entered. The PIN block must be read before ProcessCardData,
        /// whose debit check needs Pin, Ksi, DeviceId and EncryptCounter. ResumeEmv is sent
        /// afterwards. Any other status counts as a failed attempt.
        /// </summary>
        private void OnPinPadDataRecieved(int status)
        {
            _logger.WriteToEventLog($"PinPad data resieved with status  = {status}");
            if (status == 1)
            {
                IngenicoPa.EndEftTransaction(0);
                ParsePinBlock();
                ProcessCardData();
                ResumeEmv();
            }
            else
            {
                CheckAttempts();
            }
        }

        /// <summary>
        /// incr false resets the count. Otherwise the count grows and picks the message: failures 1
        /// and 2 ask to try again, and failure 3 onward asks to hand the card to the cashier.
        /// </summary>
        private void CheckAttempts(bool incr = true)
        {
            if (incr)
            {
                _attempts++;
                if (_attempts > 2)
                {
                    IngenicoPa.ShowResponse("Please Hand Card to Cashier", IngenicoPa.PleaseSwipe);
                }
                else
                {
                    IngenicoPa.ShowResponse("Card Read Error. Try Again", IngenicoPa.PleaseSwipe);
                }

            }
            else
            {
                _attempts = 0;
            }
        }

        private bool ParseTracks()
        {
            return ParseTracks(IngenicoPa.Msr.Track3Data);
        }

        /// <summary>
        /// The track data is Base64 text decrypted with IngenicoPa's key pair and split on ';'. The
        /// first part becomes Track1 and the second, with ';' put back, becomes Track2, so "A;B"
        /// gives Track1 "A" and Track2 ";B". Decrypted text without ';' returns false with no
        /// attempt counted. Bad Base64 or a failed decrypt is logged, and the tracks are then
        /// checked as they stand.
        /// </summary>
        private bool ParseTracks(string track3Data)
        {
            try
            {
                var byteArray = Convert.FromBase64String(track3Data);
                var cr = new Crypto(IngenicoPa.PrivateKey, IngenicoPa.PublicKey);
                var data1 = cr.Decrypt(byteArray);
                var splitted = data1.Split(';');
                Track1 = splitted[0];
                if (data1.Length > 0 && splitted.Length == 1)
                    return false;
                Track2 = ";" + splitted[1];
            }
            catch (Exception ex)
            {
                _logger.WriteToEventLog("Bad encrypted track 3, length = " + (track3Data == null ? 0 : track3Data.Length));
                _logger.WriteToEventLog(ex.ToString());
            }

            // Track 2 is preferred, and track 1 is consulted only when track 2 fails. Debit needs
            // track 2, so a debit read fails here without it.
            if (!CheckTrack2())
            {
                _logger.WriteToEventLog("Bad track 2");
                if (!CheckTrack1())
                {
                    _logger.WriteToEventLog("Bad track 1");
                    CheckAttempts();
                    return false;
                }

            }
            return true;
        }

        private void OnSigCapDirectIoHappened(int eventnumber, ref int pdata, ref string pstring)
        {
            _logger.WriteToEventLog($"SigCap directIO resieved with eventnumber = {eventnumber}, pdata = {pdata}, pstring = {pstring}");
        }

        /// <summary>
        /// Every device error is logged and reported to the caller as DeviceStatus.Error, with the
        /// codes joined into the detail text.
        /// </summary>
        private void OnDeviceError(int resultcode, int resultcodeextended, int errorlocus, ref int perrorresponse)
        {
            var ss = string.Format("resultcode={0}, resultcodeextended = {1}, errorlocus = {2}, perrorresponse = {3}", resultcode, resultcodeextended, errorlocus, perrorresponse);
            _logger.WriteToEventLog($"(uiaEcr24) OnDeviceError {ss}", false);
            OnDeviceStatusChangeEvent(Interfaces.DeviceStatus.Error, ss);
        }

        private void OnMsrDeviceError(int resultcode, int resultcodeextended, int errorlocus, ref int perrorresponse)
        {
            OnDeviceError(resultcode, resultcodeextended, errorlocus, ref perrorresponse);
            CheckAttempts();
        }

        /// <summary>
        /// The capture is ended in both branches. On success the points go to SignProc, and image
        /// building is queued on the dispatcher of the thread raising the event. On cancel the
        /// caller gets the signature event with two nulls.
        /// </summary>
        private void OnSigCapDataRecieved(int status)
        {
            _logger.WriteToEventLog("(uiaEcr23) OnSigCapDataRecieved - status = " + status, false);
            IngenicoPa.EndCapture();
            if (status == 1)
            {
                IngenicoPa.ShowForm("msg.k3z", "Signature has been accepted");
                _signCapturer.SetPoints(IngenicoPa.PointArray());
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(_sendSignature);
            }
            else
            {
                var ss = "Signature has been canceled";
                IngenicoPa.ShowForm("msg.k3z", ss);
                _logger.WriteToEventLog("(uiaEcr23) OnSigCapDataRecieved  - " + ss, false);
                OnSignatureReceivedEvent(null, null);
            }
        }

        private void SendSignature()
        {
            var img = _signCapturer.GetSignatureImage();
            OnSignatureReceivedEvent(img.Item1, img.Item2);
        }

        /// <summary>
        /// Logs the event; all handling is done by MsrDataProcess.
        /// </summary>
        private void OnMsrDataRecieved(int status)
        {
            _logger.WriteToEventLog("(uiaEcr25) OnMsrDataRecieved - status = " + status, false);
            MsrDataProcess(status);
        }

        /// <summary>
        /// Card data and EMV flags are cleared first, so an ignored status-2 event still discards
        /// any earlier read. Status 0 or tracks that fail to parse cancel the transaction with
        /// UnexpectedData after about 1.5 s of message display.
        /// </summary>
        private void MsrDataProcess(int status)
        {
            ClearCardData();
            EmvPayment = false;
            EmvFlowStarted = false;
            if (status == 2)
            {
                return;
            }

            if (status == 0 || !ParseTracks())
            {
                Clear(false);
                _errorCount++;
                var ss = _errorCount > 2 ? "Please Hand Card to Cashier" : "Card Read Error. Try Again";
                IngenicoPa.ShowForm("msg.k3z", ss);
                WaitUi(15);
                if (_errorCount > 2)
                {
                    _errorCount = 0;
                }
                OnCancelEvent(CancelReasons.UnexpectedData);
                return;
            }
            _errorCount = 0;

            var serviceCode = IngenicoPa.Msr.ServiceCode;

            // A service code starting with 2 or 6 marks the swiped card as a chip card.
            bool chip = serviceCode != null && (serviceCode.StartsWith("2") || serviceCode.StartsWith("6"));
            bool contactless = ContactlessPayment;
            var track = GetAccNum(IngenicoPa.Msr.Track2Data);
            if (!chip)
                PosEntryMode = "";
            // A chip card swiped while EMV is enabled and no fallback is pending is sent to the
            // chip reader, or the payment is cancelled when EMV cards are not allowed.
            if (!EmvToMsrFallback & chip && IngenicoPa.EnableEmv)
            {
                if (AllowEmvCards)
                {
                    IngenicoPa.ShowForm("pay_mcs.k3z", "Insert card in chip reader");
                    return;
                }

                IngenicoPa.ShowForm("pay_mcs.k3z", "EMV card is not allowed");
                OnCancelEvent(CancelReasons.EmvCardNotAllowed);
                return;
            }

            // A pending fallback does not apply to a contactless chip read; the fallback is
            // dropped and the card is sent to the chip reader again.
            if (EmvToMsrFallback & contactless & chip)
            {
                EmvToMsrFallback = false;
                IngenicoPa.ShowForm("pay_mcs.k3z", "Insert card in chip reader");
                return;
            }

            // A swipe after chip failures is accepted only when AllowedEmvFallback permits it for
            // this account number.
            if (EmvToMsrFallback & chip && !AllowedEmvFallback(track))
            {
                IngenicoPa.ShowForm("pay_mcs.k3z", "Fallback is not allowed by card brand");
                OnCancelEvent(CancelReasons.FallbackIsNotSupported);
                return;
            }

            // Together with the non-chip check above, PosEntryMode keeps a value only for a chip
            // card swiped as a fallback; ProcessCardData then sends it as tag 9F39.
            if (!EmvToMsrFallback)
                PosEntryMode = "";

            // The read is accepted, so the fallback state is reset before the next chip attempt.
            EmvFallbackCount = 0;
            ChipError = false;
            EmvToMsrFallback = false;

            // Debit starts a DUKPT EFT transaction with the account number and turns on PIN entry;
            // the result comes back in OnPinPadDataRecieved. If either step fails, the payment is
            // cleared and cancelled. Credit goes straight to ProcessCardData.
            if (PaymentType == PaymentType.Debit)
            {
                const int transactionType = 1;
                const int language = (int)LangCodes.English;
                const int terminalId = 5;
                var result = IngenicoPa.BeginEftTransaction(transactionType, language, GetAccNum(IngenicoPa.Msr.Track2Data), "DUKPT", terminalId);
                if (result != 0 || !IngenicoPa.EnablePinEntry())
                {
                    Clear();
                    _logger.WriteToEventLog("(uiaEcr26) BeginEftTransaction - status = " + result);
                    OnCancelEvent(CancelReasons.UnexpectedData);
                }
            }
            else
            {
                ProcessCardData();
            }
        }

        /// <summary>
        /// Waits count × 100 ms while pumping Windows Forms messages so the screen keeps updating;
        /// 15 gives about 1.5 s.
        /// </summary>
        private void WaitUi(int count)
        {
            for (int i = 0; i < count; i++)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns the text before the first '=', or the whole string when there is none; ";123=45"
        /// gives ";123". A null track throws.
        /// </summary>
        private string GetAccNum(string track)
        {
            return track.Split('=').First();
        }

        /// <summary>
        /// The wait handle is reset before any handling. Event 1 records whether the read is
        /// contactless. For event 103 with pdata 1, characters 3–4 ("I-" or "R-") report insert or
        /// removal, and characters 28 and 29 select suspend, online PIN, or ignore for 'C', 'A' and
        /// 'B'. Any other pdata-1 message falls through and is only logged.
        /// </summary>
        private void OnMsrDirectIo(int eventnumber, ref int pdata, ref string pstring)
        {
            if (ResponseWaitHandle != null)
                ResponseWaitHandle.Reset();

            if (eventnumber == 1)
                ContactlessPayment = pdata == 1;

            if (eventnumber == 103 && pdata == 1)
            {
                if (pstring.Length > 4 && pstring[3] == 'I' && pstring[4] == '-')
                {
                    _cardInserted = true;
                    OnCardInserted();
                    return;
                }
                if (pstring.Length > 4 && pstring[3] == 'R' && pstring[4] == '-')
                {
                    _cardInserted = false;
                    OnCardRemoved();
                    return;
                }
                if (pstring.Length > 28 && pstring[28] == '1')
                    OnEmvSuspended(pstring);
                if (pstring.Length > 29 && pstring[29] == 'R')
                {
                    OnOnlinePinRequest(pstring);
                    return;
                }
                if (pstring.Length > 29 && pstring[29] == 'C')
                    return;
                if (pstring.Length > 29 && pstring[29] == 'A')
                    return;
                if (pstring.Length > 29 && pstring[29] == 'B')
                    return;
            }

            if (eventnumber == 103 && pdata == 2)
                OnAc1Received(pstring);
            else if (eventnumber == 103 && pdata == 3)
                OnArqcReceived(pstring);
            else if (eventnumber == 103 && pdata == 5)
                OnAc2Received(pstring);
            else _logger.WriteToEventLog($"Msr directIO resieved with eventnumber = {eventnumber}, pdata = {pdata}, pstring length = {(pstring == null ? 0 : pstring.Length)}");
        }

        /// <summary>
        /// After the base handling, three or more failed chip attempts show "Use Mag Stripe" and
        /// set the flag that stops ReStartPayment from redrawing over it.
        /// </summary>
        public override void OnAc2Received(string scommand)
        {
            base.OnAc2Received(scommand);
            if (EmvFallbackCount >= 3)
            {
                IngenicoPa.ShowForm("msg.k3z", "Use Mag Stripe");
                _msrFallbackScreen = true;
            }
        }

        protected void OnEmvSuspended(string pstring)
        {
        }

        /// <summary>
        /// The fields are "tag:length:value" strings keyed by tag, with an empty value when the
        /// third part is missing; a repeated tag makes ToDictionary throw. TFF21 carries encrypted
        /// track 2 with one leading character skipped. From ";1234=5678?", the account becomes
        /// "1234" and the tail "5678", with ';', '=' and the closing character dropped. A trailing
        /// 'F' is trimmed and a leading 'a' is cut from the T5F20 name. Track1 is then rebuilt as
        /// "%1234^NAME^5678?".
        /// </summary>
        protected void OnAc1Received(string pstring)
        {
            EmvFlowStarted = true;
            EmvFallbackCount = 0;
            ChipError = false;
            EmvToMsrFallback = false;

            var fields = pstring.Split((char)Fs).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            var emvtags = fields.ToDictionary(s => s.Split(':')[0], s => s.Split(':').Length > 2 ? s.Split(':')[2] : "");
            string track2;
            emvtags.TryGetValue("TFF21", out track2);
            if (track2 != null && (track2.Length > 1 && ParseTracks(track2.Substring(1))))
            {
                var accntNum = AccountNumber = Track2.Substring(1, Track2.IndexOf('=') - 1);
                var tail = Track2.Substring(Track2.IndexOf('=') + 1, Track2.Length - accntNum.Length - 3);
                if (tail.EndsWith("F")) tail = tail.Substring(0, tail.Length - 1);
                string cardHolder;
                emvtags.TryGetValue("T5F20", out cardHolder);
                if (cardHolder != null)
                {
                    if (cardHolder.StartsWith("a")) cardHolder = cardHolder.Substring(1);
                    Track1 = "%" + accntNum + "^" + cardHolder + "^" + tail + "?";
                }
            }

            // Credit and split returns are settled at AC1 without the host: the tags are
            // processed, FF-prefixed tags excluded, and the response is set to Approved.
            // OnArqcReceived skips these transactions for that reason.
            if (IsCreditSplitReturn())
            {
                if (TransactionType == Interfaces.TransactionType.SplitReturn) NeedRemoveCard = true;
                var tags = ParseEmvTags(fields, false);
                tags.RemoveAll(x => x.Item1.StartsWith("FF"));
                ProcessEmvTags(tags);
                CardResponse = Interfaces.TransactionResponse.Approved;
            }
        }

        /// <summary>
        /// Passes the ARQC tags, FF-prefixed ones excluded, to the base class for the online
        /// authorization.
        /// </summary>
        protected void OnArqcReceived(string pstring)
        {
            if (IsCreditSplitReturn()) return;

            var tags = ParseEmvTags(pstring.Split((char)Fs).Where(s => !string.IsNullOrEmpty(s)).ToArray(), false);
            tags.RemoveAll(x => x.Item1.StartsWith("FF"));
            ProcessEmvTags(tags);
        }

        /// <summary>
        /// Starts EMV with the amount recorded by StartPayment. It also clears the
        /// offline-after-removal and chip-error flags and the entry mode left by an earlier card.
        /// </summary>
        protected void OnCardInserted()
        {
            StartEmv(TransactionAmount);
            OfflineAfterCardRemoved = false;
            ChipError = false;
            PosEntryMode = "";
        }

        /// <summary>
        /// The first removal after a split-return chip approval only clears NeedRemoveCard. Three
        /// or more failed chip attempts arm the swipe fallback. After that, a payment still in
        /// progress with a chip error returns to the pay form, and otherwise the terminal goes
        /// offline as the branches below decide.
        /// </summary>
        protected void OnCardRemoved()
        {
            if (NeedRemoveCard && SupportsSignatureCapture)
            {
                NeedRemoveCard = false;
                return;
            }
            NeedRemoveCard = false;
            if (EmvFallbackCount >= 3)
            {
                EmvToMsrFallback = true;
            }

            if (IsCreditSplitReturn())
            {
                if (TransactionType == Interfaces.TransactionType.SplitReturn)
                {
                    if (!ChipError || !PaymentStarted || Processing || EmvFallbackCount <= 0)
                        SendOffline(1);
                    else
                        ReStartPayment();
                }
                else
                {
                    if (PaymentStarted && !Processing && string.IsNullOrEmpty(Track2))
                        ReStartPayment();
                    else if (OfflineAfterCardRemoved)
                    {
                        OfflineAfterCardRemoved = false;
                        SendOffline(3);
                    }
                }
            }
            else
            {
                if (ChipError)
                {
                    if (!PaymentStarted || Processing)
                        SendOffline(1);
                    else
                        ReStartPayment();
                }
                else if (OfflineAfterCardRemoved)
                {
                    SendOffline(1);
                }
            }
        }

        /// <summary>
        /// The message is Fs, status, display option, mp, amount, Fs, msgN; a 12.50 sale becomes Fs
        /// "00" "N" "0" "00001250" Fs "000".
        /// </summary>
        private void StartEmv(decimal amount)
        {
            var flag = 0;

            var status = IsCreditSplitReturn() ? "01" : "00"; //Processing Status, Set the "Processing status' to 01 = Return.It isn't applicable for Debit or Split Payments.
            var lineDisp = "N"; // Display Line 2: (L)Over Line2 with local currency // Display Line 2: (N)Nothing, EMV host deals with line 2 message display // Message to Display: (M)Make a selection on PIN Pad";
            const int mp = 0; //Offline Messages:0 = Normal Flow,  Mandatory Programming = 0,  if not needed to be used then set to 0
            const string msgN = "000"; // Offline Messages: 0 = Normal Flow, Mandatory Programming = 0, if not needed to be used then set to 0
            // The amount goes out in cents, with the fraction truncated by the int cast and zero
            // padded to 8 digits: 12.345 becomes "00001234". Amounts above int.MaxValue cents
            // overflow.
            var amt = ((int)(amount * 100)).ToString("D8"); //Authorized amount in 8 bytes ASCII including two implied decimal places with leading zeros if needed

            var msg = new StringBuilder()
                .Append((char)Fs)
                .Append(status)
                .Append(lineDisp)
                .Append(mp)
                .Append(amt)
                .Append((char)Fs)
                .Append(msgN)
                .ToString();
            IngenicoPa.Msr.DirectIO((int)DirectIoFunctions.DioSmartcard, ref flag, ref msg);
        }

        /// <summary>
        /// Sent with flag 21 after PIN entry, so the chip flow paused for the online PIN continues.
        /// </summary>
        private void ResumeEmv()
        {
            var flag = 21;
            var msg = "\u001CR\u001C";
            IngenicoPa.Msr.DirectIO((int)DirectIoFunctions.DioSmartcard, ref flag, ref msg);
        }

        /// <summary>
        /// The substring offsets follow the layout noted below. A string shorter than 20 characters
        /// makes Substring throw.
        /// </summary>
        private void ParsePinBlock()
        {
            string EncrData = IngenicoPa.PinPad.AdditionalSecurityInformation;
            //EncrData is a 25 byte string starting from left
            //Pin block ENCRYPTED IN KSI, PAN AND PIN BLOCK XOR
            //  10 bytes KSI, Encrypted KSN where the registers are 0
            //  5 bytes DEVICE ID mask 0xFFFFE00000
            //  5 bytes ENCRYPT COUNTER mask 0x1FFFFF
            //  5 bytes TRAN NUMBER (not used by us)

            Pin = IngenicoPa.PinPad.EncryptedPIN;
            Ksi = EncrData.Substring(0, 10);
            DeviceId = EncrData.Substring(10, 5);
            EncryptCounter = EncrData.Substring(15, 5);
        }

        /// <summary>
        /// If any of the four values is empty, the error is shown and the card data cleared, so a
        /// partial debit read is never sent.
        /// </summary>
        private bool CheckPinValues()
        {
            bool ret = true;
            if (string.IsNullOrEmpty(Pin) ||
                string.IsNullOrEmpty(Ksi) ||
                string.IsNullOrEmpty(DeviceId) ||
                string.IsNullOrEmpty(EncryptCounter))
            {
                Display("The data is incorect");
                ClearCardData();
                ret = false;
            }
            return ret;
        }

        private void Display(string msg)
        {
            IngenicoPa.DisplayText(msg, 0);
        }

        /// <summary>
        /// Card data goes out only when a track is ready, or an EMV track 2 within an EMV flow,
        /// and, for debit, the PIN values are present. Otherwise a failed attempt is counted. The
        /// processing screen is skipped when a signature is expected, because the signature form
        /// follows. A non-chip read with an entry mode sends it as a single 9F39 TLV. The two
        /// tracks are sent joined as one string.
        /// </summary>
        protected override void ProcessCardData()
        {
            if (
                !((Track2IsReady || Track1IsReady || EmvFlowStarted && EmvTrack2IsReady) &&
                     (PaymentType != PaymentType.Debit || CheckPinValues())))
            {
                CheckAttempts();
                return;
            }
            CheckAttempts(false);
            if (!EmvIsRequiredSignature && !IsRequiredSignatureCapture)
                IngenicoPa.Processing();

            _logger.WriteToEventLog("(uiaEcr20) OnCardDataReceived (ProcessCardDara)", false);
            if (!EmvPayment && !string.IsNullOrEmpty(PosEntryMode))
            {
                var posItem = new Tuple<string, string, string>("9F39", "01", PosEntryMode);
                EmvData = TlvUtils.FormatTlv(new[] { posItem }, false);
            }
            OnCardDataReceivedEvent(Track1 + Track2, Pin, Ksi, DeviceId, EncryptCounter, ContactlessPayment, EmvPayment, EmvData, null, null, false);
        }

        /// <summary>
        /// Uses the AccountNumber taken in OnAc1Received. PIN entry is enabled only when
        /// BeginEftTransaction returns 0; on failure nothing is shown or logged. The entered PIN
        /// comes back through OnPinPadDataRecieved, which resumes EMV.
        /// </summary>
        protected void OnOnlinePinRequest(string pstring)
        {
            const int transactionType = 1;
            const int language = (int)LangCodes.English;
            const int terminalId = 5;
            var result = IngenicoPa.BeginEftTransaction(transactionType, language, AccountNumber, "DUKPT", terminalId);
            if (result == 0)
                IngenicoPa.PinPad.EnablePINEntry();
        }

        public bool IsPinBypassedAllowed { get; set; }

        public Action<int> SetStatus { get; set; }
    }
}
