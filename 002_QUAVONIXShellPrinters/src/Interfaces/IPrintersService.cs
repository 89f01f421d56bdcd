/*
 * Contract for listing printers, reading one printer's status, and printing receipts passed as
 * base64 text in HTML, image or PDF form, each print returning a result model.
 */
using System.Collections.Generic;
using QUAVONIX.Shell.Printers.Models;

namespace QUAVONIX.Shell.Printers.Interfaces
{
    public interface IPrintersService
    {
        List<PrinterDescription> GetAvailablePrinters();
        PrinterStatusCode GetStatusOfPrinter(string printerName);
        PrintReceiptModel PrintHTML(string receiptDataBase64, string printerName);
        PrintReceiptModel PrintImage(string receiptDataBase64, string printerName);
        PrintReceiptModel PrintPDF(string receiptDataBase64, string printerName);
    }
}
