/*
 * Command-line sample for the PIN pad calls. It sends a raw HTTP or TCP message, runs a credit
 * sale through TerminalIntegration, or readies an IngenicoPa profile and starts a sale on
 * IngenicoUiaApi. Print writes each response on one line and turns it into the exit code. 1 means
 * a failed step and 2 means the arguments were not understood.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using QUAVONIX.Shell.Terminal;
using QUAVONIX.Shell.Terminal.IngenicoApi;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Uia;
using TorveRia.Terminal.Contracts;
using TorveRia.Terminal.Models;

namespace Terminal.Example
{
    /// <summary>
    /// http URL [METHOD [DATA]] | tcp HOST PORT MESSAGE | pay COMPORT|usb AMOUNT | uia PROFILE AMOUNT
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // An empty command matches no branch and ends at the usage line.
            var command = args.Length > 0 ? args[0] : "";
            if (command == "http" && args.Length >= 2)
            {
                // The method defaults to GET and the body to null when they are left out.
                return Print(TerminalIntegration.SendHTTPRequestToPinPad(args[1], args.Length > 2 ? args[2] : "GET", args.Length > 3 ? args[3] : null));
            }
            if (command == "tcp" && args.Length == 4)
            {
                // The port goes through int.Parse, so a port that is not a number throws instead
                // of printing usage.
                return Print(TerminalIntegration.SendToPinPad(args[1], int.Parse(args[2]), args[3]));
            }
            if (command == "pay" && args.Length == 3)
            {
                // Any value but "usb", in any case, is taken as a COM port name; with usb,
                // ComPortName is still set, to the text "usb".
                var isComPort = !args[1].Equals("usb", StringComparison.OrdinalIgnoreCase);
                // Configure, start and poll run in this order, and the first unsuccessful response
                // ends the run with 1.
                if (Print(TerminalIntegration.ConfigurePinPad(new PinPadConfig { IsComPort = isComPort, ComPortName = args[1], IsEmvEnabled = true, IsEmvCardsAllowed = true })) != 0)
                    return 1;
                // The invariant culture makes "12.50" parse the same whatever the machine's
                // locale.
                if (Print(TerminalIntegration.StartPayment(PaymentType.Credit, TransactionType.Sale, decimal.Parse(args[2], CultureInfo.InvariantCulture))) != 0)
                    return 1;
                return Print(TerminalIntegration.PollStatus(60));
            }
            if (command == "uia" && args.Length == 3)
            {
                // The callbacks only print what they receive.
                var api = new IngenicoUiaApi(
                    (swipe, pin, ksi, deviceId, counter, contactless, emv, emvData, taKeyId, taBlock, pinBypassed) => Console.WriteLine($"card: emv={emv} contactless={contactless}"),
                    (reason, comment) => Console.WriteLine($"cancel: {reason} {comment}"),
                    (image, bigImage) => Console.WriteLine($"signature: {image?.Length} bytes"),
                    (status, text) => Console.WriteLine($"status: {status} {text}"),
                    new PinPadActivityLog());
                // The host's RSA public key (PEM) and signature keys, for the key injection.
                IngenicoPa.PublicKey = Environment.GetEnvironmentVariable("PINPAD_PUBLIC_KEY") ?? "";
                // The keys are comma-separated with empty entries dropped, so an unset variable
                // gives an empty list.
                IngenicoPa.SigKeys = (Environment.GetEnvironmentVariable("PINPAD_SIG_KEYS") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                IngenicoPa.OnSubscribe = api.IngePaSubscribe;
                var code = IngenicoPa.Ready(args[1]);
                Console.WriteLine($"ready={code} {IngenicoPa.Status(code, args[1])}");
                // Any code other than EReady stops the run before a payment is started.
                if (code != IngenicoPa.EReady)
                    return 1;
                var amount = decimal.Parse(args[2], CultureInfo.InvariantCulture);
                api.StartPayment(PaymentType.Credit, TransactionType.Sale, amount, true, true, false);
                Console.WriteLine($"payment={api.PaymentType} amount={amount}");
                // The run returns 0 as soon as the payment is started, without waiting for any of
                // the callbacks above.
                return 0;
            }
            Console.WriteLine("usage: http URL [METHOD [DATA]] | tcp HOST PORT MESSAGE | pay COMPORT|usb AMOUNT | uia PROFILE AMOUNT");
            return 2;
        }

        /// <summary>
        /// Prints the success flag, error, raw response and, for a StatusResponse, its status as
        /// JSON. It returns 0 or 1 from IsSuccessful.
        /// </summary>
        private static int Print(PinPadResponse response)
        {
            // Only a StatusResponse carries a status; for any other response the status part stays
            // empty.
            var status = (response as StatusResponse)?.Status;
            var statusJson = "";
            if (status != null)
            {
                using (var json = new MemoryStream())
                {
                    // The serializer is built for the status's runtime type, so members of a
                    // derived status type are written too.
                    new DataContractJsonSerializer(status.GetType()).WriteObject(json, status);
                    statusJson = Encoding.UTF8.GetString(json.ToArray());
                }
            }
            Console.WriteLine($"success={response.IsSuccessful} error={response.ErrorMessage} response={response.Response} status={statusJson}");
            return response.IsSuccessful ? 0 : 1;
        }
    }
}
