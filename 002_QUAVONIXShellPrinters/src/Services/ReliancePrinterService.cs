/*
 * Reports the status of a Reliance receipt printer by opening the device through PTIRelianceLib,
 * checking that it is ready, then reading its paper sensor; the device is disposed before the
 * method returns, and no printer name is used.
 */
using QUAVONIX.Shell.Printers.Interfaces;
using QUAVONIX.Shell.Printers.Models;
using PTIRelianceLib;
using PTIRelianceLib.Protocol;

namespace QUAVONIX.Shell.Printers.Services
{
    public class ReliancePrinterService : IPrintersStatusChecker
    {
        public PrinterStatusCode GetPrinterStatus()
        {
            // Stays Offline when the device does not report ready.
            PrinterStatusCode status = PrinterStatusCode.Offline;
            
            using (var printer = new ReliancePrinter())
            {
                if (printer.IsDeviceReady)
                {
                    var printerStatus = printer.GetStatus();
                    // A missing paper-present flag gives NoPaper; any other sensor state counts as
                    // ready.
                    if (!printerStatus.SensorStatus.HasFlag(SensorStatuses.PaperPresent))
                    {
                        status = PrinterStatusCode.NoPaper;
                    }
                    else
                    {
                        status = PrinterStatusCode.OnlineAndReady;
                    }
                }
            }

            return status;
        }
    }
}
