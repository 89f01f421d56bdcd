/*
 * Raised with an account number; handlers must assign cancel, as out requires.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void EmvFallback(string accountNumber, out bool cancel);
}
