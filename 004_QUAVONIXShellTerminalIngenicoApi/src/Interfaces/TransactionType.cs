/*
 * Transaction kinds numbered from 1; SplitReturn takes 6, after Undefined at 5.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public enum TransactionType
    {
        Sale = 1,
        Void = 2,
        Return = 3,
        VoidReturn = 4,
        Undefined = 5,
        SplitReturn = 6
    }
}
