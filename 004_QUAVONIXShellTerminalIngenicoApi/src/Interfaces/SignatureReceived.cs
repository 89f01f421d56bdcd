/*
 * Delivers a captured signature as two image byte arrays, normal and big.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    public delegate void SignatureReceived(byte[] signatureImage, byte[] bigSignatureImage);
}
