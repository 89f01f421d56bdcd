/*
 * Sequential interop struct with the same fields, in the same order, as the CryptoAPI
 * CRYPT_KEY_PROV_INFO structure, so field order must not change.
 */
using System.Runtime.InteropServices;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography
{
    public struct CryptKeyProvInfo
    {
        /// <summary>
        /// LPWStr makes the marshaler pass both names as null-terminated UTF-16 string pointers.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszProvName;
        public uint dwProvType;
        public uint dwFlags;
        public uint cProvParam;
        public nint rgProvParam;
        public uint dwKeySpec;
    }
}
