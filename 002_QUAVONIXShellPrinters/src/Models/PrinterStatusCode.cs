/*
 * Status values reported by status checks and by print results.
 */
namespace QUAVONIX.Shell.Printers.Models
{
    public enum PrinterStatusCode
    {
        OnlineAndReady,
        Offline,
        NoPaper,
        OtherError
    }
}
