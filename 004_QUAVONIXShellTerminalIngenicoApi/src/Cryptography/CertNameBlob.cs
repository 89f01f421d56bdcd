/*
 * Interop struct pairing a byte count with an unmanaged pointer to those bytes.
 */
namespace QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography
{
    public struct CertNameBlob
    {
        public int cbData;
        public nint pbData;
    }
}
