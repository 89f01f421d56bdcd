/*
 * Function codes for direct I/O calls. Each member carries an explicit number that is neither
 * contiguous nor in declaration order, so moving members is harmless but changing a value changes
 * which function the code names.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Uia
{
    public enum DirectIoFunctions
    {
        DioSendRawData = 0,
        DioClearLd = 48,
        DioClearScreen = 49,
        DioDeleteFile = 147,
        DioDeleteReceiptContents = 53,
        DioDeviceReset = 9,
        DioDisplayTextAt = 52,
        DioGetCheckbox = 18,
        DioGetRadio = 19,
        DioGetHealthStat = 13,
        DioSetUiaVariable = 161,
        DioGetUiaVariable = 162,
        DioRetrieveFile = 148,
        DioFileStatus = 149,
        DioRunFile = 146,
        DioSaveFile = 145,
        DioDeviceLightControl = 166,
        DioPositionTextCursor = 54,
        DioTmsTrigger = 239,
        DioActivate = 106,
        DioSmartcard = 103,
        /// <summary>
        /// At 512, this is the only value that does not fit in one byte.
        /// </summary>
        DioUpdatePollState = 512
    }
}
