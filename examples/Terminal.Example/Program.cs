using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using QUAVONIX.Shell.Terminal;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using TorveRia.Terminal.Contracts;
using TorveRia.Terminal.Models;

namespace Terminal.Example
{
    /// <summary>
    /// http URL [METHOD [DATA]] | tcp HOST PORT MESSAGE | pay COMPORT|usb AMOUNT
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var command = args.Length > 0 ? args[0] : "";
            if (command == "http" && args.Length >= 2)
            {
                return Print(TerminalIntegration.SendHTTPRequestToPinPad(args[1], args.Length > 2 ? args[2] : "GET", args.Length > 3 ? args[3] : null));
            }
            if (command == "tcp" && args.Length == 4)
            {
                return Print(TerminalIntegration.SendToPinPad(args[1], int.Parse(args[2]), args[3]));
            }
            if (command == "pay" && args.Length == 3)
            {
                var isComPort = !args[1].Equals("usb", StringComparison.OrdinalIgnoreCase);
                if (Print(TerminalIntegration.ConfigurePinPad(new PinPadConfig { IsComPort = isComPort, ComPortName = args[1], IsEmvEnabled = true, IsEmvCardsAllowed = true })) != 0)
                    return 1;
                if (Print(TerminalIntegration.StartPayment(PaymentType.Credit, TransactionType.Sale, decimal.Parse(args[2], CultureInfo.InvariantCulture))) != 0)
                    return 1;
                return Print(TerminalIntegration.PollStatus(60));
            }
            Console.WriteLine("usage: http URL [METHOD [DATA]] | tcp HOST PORT MESSAGE | pay COMPORT|usb AMOUNT");
            return 2;
        }

        private static int Print(PinPadResponse response)
        {
            var status = (response as StatusResponse)?.Status;
            var statusJson = "";
            if (status != null)
            {
                using (var json = new MemoryStream())
                {
                    new DataContractJsonSerializer(status.GetType()).WriteObject(json, status);
                    statusJson = Encoding.UTF8.GetString(json.ToArray());
                }
            }
            Console.WriteLine($"success={response.IsSuccessful} error={response.ErrorMessage} response={response.Response} status={statusJson}");
            return response.IsSuccessful ? 0 : 1;
        }
    }
}
