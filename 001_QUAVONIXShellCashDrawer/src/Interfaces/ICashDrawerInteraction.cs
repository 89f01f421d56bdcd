/*
 * Contract for opening drawers by name, and for turning a drawer model plus a printer name into
 * port, type and signal settings.
 */
using QUAVONIX.Shell.CashDrawer.Constants;
using QUAVONIX.Shell.CashDrawer.Models;

namespace QUAVONIX.Shell.CashDrawer.Interfaces
{
    public interface ICashDrawerInteraction
    {
        /// <summary>
        /// Open cash drawer
        /// </summary>
        CashDrawerResponse OpenCashDrawer(string[] printerNames = null, ConfigDrawerRes configDrawer = null);

        ConfigDrawerRes ConfigureCashDrawer(string cashDrawerModel, string printerName);
    }
}
