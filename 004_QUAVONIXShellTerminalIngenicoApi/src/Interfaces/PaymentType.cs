/*
 * Tender kinds numbered from 1, with Undefined at 10; no member is zero, so a default-initialized
 * value is not a named member.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public enum PaymentType
    {
        Debit = 1,
        Credit = 2,
        Ebt = 3,
        FoodStamps = 4,
        Store = 5,
        Undefined = 10
    }
}
