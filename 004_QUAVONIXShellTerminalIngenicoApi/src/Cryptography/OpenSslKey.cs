using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography
{
    /// <summary>
    /// RSA keys from PEM text: a public key (SubjectPublicKeyInfo) and a PKCS#8 private key. The
    /// framework has no importer for either, so the DER is read here.
    /// </summary>
    public static class OpenSslKey
    {
        public static RSACryptoServiceProvider DecodePemPubKey(string pem)
        {
            using (var der = new BinaryReader(new MemoryStream(PemBody(pem))))
            {
                ReadHeader(der, 0x30);                   // SubjectPublicKeyInfo
                der.ReadBytes(ReadHeader(der, 0x30));   // AlgorithmIdentifier
                ReadHeader(der, 0x03);                   // subjectPublicKey BIT STRING
                der.ReadByte();                          // unused bits
                ReadHeader(der, 0x30);                   // RSAPublicKey
                return Create(new RSAParameters { Modulus = ReadInteger(der), Exponent = ReadInteger(der) });
            }
        }

        public static RSACryptoServiceProvider DecodePem8Key(string pem)
        {
            using (var der = new BinaryReader(new MemoryStream(PemBody(pem))))
            {
                ReadHeader(der, 0x30);                   // PrivateKeyInfo
                ReadInteger(der);                        // version
                der.ReadBytes(ReadHeader(der, 0x30));   // AlgorithmIdentifier
                ReadHeader(der, 0x04);                   // privateKey OCTET STRING
                ReadHeader(der, 0x30);                   // RSAPrivateKey
                ReadInteger(der);                        // version
                var modulus = ReadInteger(der);
                var half = (modulus.Length + 1) / 2;
                return Create(new RSAParameters
                {
                    Modulus = modulus,
                    Exponent = ReadInteger(der),
                    D = Pad(ReadInteger(der), modulus.Length),
                    P = Pad(ReadInteger(der), half),
                    Q = Pad(ReadInteger(der), half),
                    DP = Pad(ReadInteger(der), half),
                    DQ = Pad(ReadInteger(der), half),
                    InverseQ = Pad(ReadInteger(der), half),
                });
            }
        }

        private static byte[] PemBody(string pem)
        {
            return Convert.FromBase64String(Regex.Replace(pem, "-----[^-]+-----|\\s", ""));
        }

        /// <summary>
        /// Reads a tag, which must be the expected one, and its length.
        /// </summary>
        private static int ReadHeader(BinaryReader der, byte expectedTag)
        {
            if (der.ReadByte() != expectedTag)
                throw new CryptographicException("Unexpected DER tag in the key.");
            int length = der.ReadByte();
            if (length > 0x7F)
            {
                var lengthBytes = length & 0x7F;
                length = 0;
                for (var i = 0; i < lengthBytes; i++)
                    length = (length << 8) | der.ReadByte();
            }
            return length;
        }

        /// <summary>
        /// An unsigned big-endian integer, without the sign byte DER may put in front.
        /// </summary>
        private static byte[] ReadInteger(BinaryReader der)
        {
            var value = der.ReadBytes(ReadHeader(der, 0x02));
            return value.SkipWhile((b, i) => b == 0 && i < value.Length - 1).ToArray();
        }

        private static byte[] Pad(byte[] value, int length)
        {
            return value.Length >= length ? value : new byte[length - value.Length].Concat(value).ToArray();
        }

        private static RSACryptoServiceProvider Create(RSAParameters parameters)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(parameters);
            return rsa;
        }
    }
}
