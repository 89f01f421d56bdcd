/*
 * Delivers card read results as strings, plus flags for contactless, EMV and pin bypass.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void CardDataReceived(string swipeString, string pin, string ksi,
        string deviceId, string encryptCounter, bool contactlessPayment, 
        bool emvPayment, string emvData, string taKeyId, string taEncryptedBlock, bool isPinBypassed);
}
