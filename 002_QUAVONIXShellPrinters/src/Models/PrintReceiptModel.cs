/*
 * Result of one print request: success flag, printer status and error text.
 */
namespace QUAVONIX.Shell.Printers.Models
{
    public class PrintReceiptModel
    {
        public bool isSuccess { get; set; }
        public PrinterStatusCode printerStatusCode { get; set; }
        public string errorMessage { get; set; }
    }
}
