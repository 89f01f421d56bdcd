/*
 * Static entry point that passes both calls to one shared CashDrawerInteraction, created when the
 * class is first used. A caller can open drawers by name directly, or first call
 * ConfigureCashDrawer to resolve a printer's port and pass that result into OpenCashDrawer.
 */
using QUAVONIX.Shell.CashDrawer.Constants;
using QUAVONIX.Shell.CashDrawer.Interfaces;
using QUAVONIX.Shell.CashDrawer.Models;
using QUAVONIX.Shell.CashDrawer.Services;

namespace QUAVONIX.Shell.CashDrawer
{
    public static class CashDrawerIntegration
    {
        private static ICashDrawerInteraction cashDrawerInteraction = new CashDrawerInteraction();

        /// <summary>
        /// Opens the cash drawer
        /// </summary>
        /// <param name="printerNames">Names of the printer which is printing on</param>
        /// <returns>CashDrawerResponse</returns>
        public static CashDrawerResponse OpenCashDrawer(string[] printerNames = null, ConfigDrawerRes configDrawer = null)
        {
           return cashDrawerInteraction.OpenCashDrawer(printerNames, configDrawer);
        }
        public static ConfigDrawerRes ConfigureCashDrawer(string cashDrawerModel, string printerName)
        {
            return cashDrawerInteraction.ConfigureCashDrawer(cashDrawerModel, printerName);
        }
    }
}
