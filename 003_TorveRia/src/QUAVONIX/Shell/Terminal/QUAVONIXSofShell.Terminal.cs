/*
 * Static entry point that routes terminal calls to three device objects shared by every caller: a
 * raw TCP relay, an HTTP relay and an Ingenico device wrapper. The relay methods treat any
 * non-empty reply as success. The device methods forward each call to the one Ingenico object and
 * then copy its HasError, ErrorMessage and Status into a StatusResponse, so the result shows that
 * object's state right after the call. ConfigurePinPad must run before the other device methods,
 * which until then report that the device is not connected.
 */
using QUAVONIX.Shell.Terminal.Interfaces;
using QUAVONIX.Shell.Terminal.Services;
using TorveRia.Terminal.Contracts;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.Models;
using TorveRia.Terminal.Models;
using System;
using TorveRia.Terminal.Services;
using QUAVONIX.Shell.Terminal.IngenicoApi;
using QUAVONIX.Shell.Terminal.IngenicoApi.Rba;

namespace QUAVONIX.Shell.Terminal
{
    public static class TerminalIntegration
    {
        /// <summary>
        /// Each object is created once, when the class is first used, so the Ingenico wrapper's
        /// configuration and status carry over from one call to the next.
        /// </summary>
        private static IPinPad _pinPad = new MonerisPinPad();
        private static IIngenicoPinPad _ingenicoPinPad = new IngenicoPinPad();
        private static IHTTPPinPad _httpPinPad = new HTTPPinPad();

        /// <summary>
        /// The call is wrapped in a try block because HTTPPinPad rethrows its exceptions. An
        /// exception becomes IsSuccessful false with its message, and an empty reply also counts as
        /// failure.
        /// </summary>
        public static PinPadResponse SendHTTPRequestToPinPad(string host, string httpMethod, string data = null)
        {
            try
            {
                var returnValue = _httpPinPad.Request(host, httpMethod, data);
                return new PinPadResponse { IsSuccessful = !string.IsNullOrEmpty(returnValue), Response = returnValue };
            }
            catch (Exception e)
            {
                return new PinPadResponse { IsSuccessful = false, ErrorMessage = e.Message };
            }
        }

        /// <summary>
        /// There is no try block here because MonerisPinPad catches its own exceptions and returns
        /// an empty string, so a network failure shows as IsSuccessful false with ErrorMessage left
        /// null.
        /// </summary>
        public static PinPadResponse SendToPinPad(string host, int port, string data = null)
        {
            var returnValue = _pinPad.Request(host, port, data);
            return new PinPadResponse { IsSuccessful = !string.IsNullOrEmpty(returnValue), Response = returnValue };
        }

        public static StatusResponse ConfigurePinPad(PinPadConfig config)
        {
            _ingenicoPinPad.ConfigurePinPad(config);
            return new StatusResponse { IsSuccessful = !_ingenicoPinPad.HasError, ErrorMessage = _ingenicoPinPad.ErrorMessage, Status = _ingenicoPinPad.Status };
        }

        public static StatusResponse StartPayment(PaymentType paymentType, TransactionType transactionType, decimal amount)
        {
            _ingenicoPinPad.StartPayment(paymentType, transactionType, amount);
            return new StatusResponse { IsSuccessful = !_ingenicoPinPad.HasError, ErrorMessage = _ingenicoPinPad.ErrorMessage, Status = _ingenicoPinPad.Status };
        }

        public static StatusResponse SendOffline(int delayInSeconds)
        {
            _ingenicoPinPad.SendOffline(delayInSeconds);
            return new StatusResponse { IsSuccessful = !_ingenicoPinPad.HasError, ErrorMessage = _ingenicoPinPad.ErrorMessage, Status = _ingenicoPinPad.Status };
        }

        public static StatusResponse SendSignatureRequest(bool force, int width, int height, float scaleRatio)
        {
            _ingenicoPinPad.SendSignatureRequest(force, width, height, scaleRatio);
            return new StatusResponse { IsSuccessful = !_ingenicoPinPad.HasError, ErrorMessage = _ingenicoPinPad.ErrorMessage, Status = _ingenicoPinPad.Status };
        }

        public static StatusResponse SendTransactionResponse(TransactionResponse transactionResponse, string emvData, bool goOffline)
        {
            _ingenicoPinPad.SendTransactionResponse(transactionResponse, emvData, goOffline);
            return new StatusResponse { IsSuccessful = !_ingenicoPinPad.HasError, ErrorMessage = _ingenicoPinPad.ErrorMessage, Status = _ingenicoPinPad.Status };
        }

        /// <summary>
        /// Blocks for up to timeoutInSeconds until the device reports a status. A timeout with
        /// nothing reported yields a Status whose Code is "Wait".
        /// </summary>
        public static StatusResponse PollStatus(int timeoutInSeconds)
        {
            _ingenicoPinPad.PollStatus(timeoutInSeconds);
            return new StatusResponse { IsSuccessful = !_ingenicoPinPad.HasError, ErrorMessage = _ingenicoPinPad.ErrorMessage, Status = _ingenicoPinPad.Status };
        }
    }
}
