/*
 * Contract for a device-specific check that reports a printer's current status.
 */
using QUAVONIX.Shell.Printers.Models;

namespace QUAVONIX.Shell.Printers.Interfaces
{
    public interface IPrintersStatusChecker
    {
        PrinterStatusCode GetPrinterStatus();
    }
}
