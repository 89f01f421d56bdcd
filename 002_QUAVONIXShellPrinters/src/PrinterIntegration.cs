/*
 * Static entry point that forwards each printer call to one service instance created with the
 * class, so callers need no setup or instance of their own. Print methods take base64 receipt data
 * and a printer name, and an empty name lets the service choose a small printer.
 */
using System.Collections.Generic;
using QUAVONIX.Shell.Printers.Interfaces;
using QUAVONIX.Shell.Printers.Models;
using QUAVONIX.Shell.Printers.Services;

namespace QUAVONIX.Shell.Printers
{
    public static class PrinterIntegration
    {
        /// <summary>
        /// Shared by every caller of this class, so the service's lock on its own instance puts all
        /// PDF jobs from here in a single queue.
        /// </summary>
        private static IPrintersService _printersService = new PrintersService();
        public static List<PrinterDescription> GetAvailablePrinters()
        {
            return _printersService.GetAvailablePrinters();
        }

        public static PrintReceiptModel PrintHTML(string receiptData, string printerName) 
        {
            return _printersService.PrintHTML(receiptData, printerName);
        }
        
        public static PrinterStatusCode GetStatusOfPrinter(string printerName)
        {
            return _printersService.GetStatusOfPrinter(printerName);
        }
        
        public static PrintReceiptModel PrintPDF(string receiptData, string printerName)
        {
            return _printersService.PrintPDF(receiptData, printerName);
        }

        public static PrintReceiptModel PrintImage(string receiptData, string printerName)
        {
            return _printersService.PrintImage(receiptData, printerName);
        }
    }
}
