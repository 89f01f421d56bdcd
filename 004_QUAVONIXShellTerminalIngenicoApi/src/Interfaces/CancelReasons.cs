/*
 * Reason codes passed with cancel notifications; None is zero, so a default-initialized value
 * means no reason.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public enum CancelReasons
    {
        None = 0,
        UserAction = 1,
        UnexpectedData = 2,
        UnexpectedError = 3,
        DeviceIsDisconnected = 4,
        CardRemoved = 5,
        CardBlocked = 6,
        FallbackIsNotSupported = 7,
        EmvCardNotAllowed = 8
    }
}
