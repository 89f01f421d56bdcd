/*
 * Reports a cancellation with its CancelReasons code and a free-text comment.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void TransactionCanceled(CancelReasons reason, string comment);
}
