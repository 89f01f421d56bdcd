/*
 * Adds a step that hands the driver its configuration entry before Open.
 */
using QUAVONIX.Shell.CashDrawer.Models;

namespace QUAVONIX.Shell.CashDrawer.Interfaces
{
    public interface ICashDrawerGeneric : ICashDrawer
    {
        void InitializeGeneric(CashDrawerDescription cashDrawerDescription);
    }
}
