/*
 * Command-line sample for PrinterIntegration: the first argument picks listing the printers,
 * asking for one printer's status, or printing a file. The exit code is 0 on success, 1 when
 * printing fails and 2 for arguments it does not recognise.
 */
using System;
using System.IO;
using QUAVONIX.Shell.Printers;

namespace Printers.Example
{
    /// <summary>
    /// list | status PRINTER | print FILE [PRINTER]: an .html, .pdf or image file; with no printer
    /// the first narrow one is taken.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no arguments at all the program lists the printers.
            var command = args.Length > 0 ? args[0] : "list";
            if (command == "list")
            {
                foreach (var printer in PrinterIntegration.GetAvailablePrinters())
                {
                    Console.WriteLine($"{printer.name}: {printer.printableAreaInCentimeter:0.##} cm, {printer.dpiX}x{printer.dpiY} dpi, small={printer.isSmall}");
                }
                return 0;
            }
            if (command == "status" && args.Length == 2)
            {
                Console.WriteLine(PrinterIntegration.GetStatusOfPrinter(args[1]));
                return 0;
            }
            if (command == "print" && args.Length >= 2)
            {
                // The print methods take the file content as a Base64 string, not as a path.
                var data = Convert.ToBase64String(File.ReadAllBytes(args[1]));
                var printerName = args.Length > 2 ? args[2] : "";
                var extension = Path.GetExtension(args[1]).ToLowerInvariant();
                // ".htm" and ".html" both start with ".htm" and go to PrintHTML; any extension
                // other than those and ".pdf" is printed as an image.
                var result = extension.StartsWith(".htm") ? PrinterIntegration.PrintHTML(data, printerName)
                    : extension == ".pdf" ? PrinterIntegration.PrintPDF(data, printerName)
                    : PrinterIntegration.PrintImage(data, printerName);
                Console.WriteLine($"success={result.isSuccess} status={result.printerStatusCode} error={result.errorMessage}");
                // A failed print gives 1, which keeps it apart from the usage error's 2.
                return result.isSuccess ? 0 : 1;
            }
            Console.WriteLine("usage: list | status PRINTER | print FILE [PRINTER]");
            return 2;
        }
    }
}
