/*
 * Status codes with device screen states; Offline is zero, so an unset value reads as Offline,
 * while Undefined sits apart at 111.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public enum DeviceStatus
    {
        Offline = 0,
        SlideCard = 1,
        TransactionType = 2,
        EnterPin = 3,
        Amount = 4,
        Processing = 5,
        ApprovedDeclined = 6,
        Error = 7,
        LoadingLr = 8,
        Loading = 9,
        SignatureCapture = 10,
        SignatureAvailable = 11,
        CardInputCapture = 12,
        CardInputDataAvailable = 13,
        SelectLanguage = 14,
        Undefined = 111
    }
}
