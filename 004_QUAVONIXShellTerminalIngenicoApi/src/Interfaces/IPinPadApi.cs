/*
 * Contract for a pin pad driver that callers connect, start payments on with a payment type,
 * transaction type and amount, and then answer with a transaction response. Card data, signatures,
 * status changes, cancellations, device commands, EMV fallback and ssn values each have their own
 * event. Its properties expose flow state: whether the device is busy or processing, whether a
 * card is inserted or must be removed, whether signature capture is needed, and the EMV terminal
 * capability tables for credit and debit, keyed by string.
 */
using System;
using System.Collections.Generic;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public interface IPinPadApi
    {
        /// <summary>
        /// A settable delegate rather than an event, so assigning it replaces any handler held
        /// before.
        /// </summary>
        Action<int> SetStatus { get; set; }
        event CardDataReceived OnCardDataReceived;
        event SignatureReceived OnSignatureReceived;
        event DeviceStatusChanged OnDeviceStatusChange;
        event TransactionCanceled OnCancel;
        event DeviceCommandReceived OnDeviceCommandReceived;
        event EmvFallback OnEmvFallback;
        event SsnReceived OnSsnReceived;

        bool Connect();
        void StartPayment(PaymentType pType, TransactionType tType, decimal amount, 
            bool enableEmv, bool allowEmvCards, bool sendConfig);

        void Disconnect();
        void SendReset();

        void SendOffline();

        void SendOffline(int delayInSeconds);

        void SendTransactionResponse(TransactionResponse tranResponce);
        /// <summary>
        /// Same as SendTransactionResponse, but also carries the EMV data string.
        /// </summary>
        void SendEmvTransactionResponse(TransactionResponse tranResponce, string emvData);

        void SendSignatureRequest(int sigwidth, int sigheight, float scaleratio);
        void SendSignatureRequestIfRequired (int sigwidth, int sigheight, float scaleratio);
        void SendStopSignatureCaptureProcess();

        /// <summary>
        /// Two overloads send a command either as a decimal code or as a raw string.
        /// </summary>
        void SendCommand(decimal code);
        void SendCommand(string strCommand);

        void SendDisplayCustomFormRequest(string formName);

        void WaitResponse();

        void CancelOperation(bool stop);
        void AddTextLine(string text);
        void ClearTextLines();
        bool DeviceIsInOperation { get; set; }
        bool IsRequiredSignatureCapture { get; }
        bool EmvFlowStarted { get; }
        TransactionType TransactionType { get; }
        TransactionResponse CardResponse { get; }
        PaymentType PaymentType { get; set; }
        bool NeedRemoveCard { get; }
        bool Processing { get; set; }
        bool IsPortOpen { get; }
        bool CardInserted { get; set; }
        bool SupportsSignatureCapture { get; }
        bool IsPinBypassedAllowed { get; set; }
        bool PinPadOffline { get; set; }
        Dictionary<string, TerminalCapability> EmvTerminalCapabilitiesCredit { get; }
        Dictionary<string, TerminalCapability> EmvTerminalCapabilitiesDebit { get; }
        void Wait4Processing();
    }
}
