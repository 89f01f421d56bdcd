/*
 * Encrypts and decrypts UTF-8 text with RSA keys decoded from PEM text, using OAEP padding in both
 * directions. Both keys sit in static fields, so every instance shares the pair loaded by the
 * first constructor call. Later constructor calls, whatever keys they pass, reuse that pair. Two
 * static helpers stand apart from the shared keys: one pairs a bare public key with signature
 * keys, and one writes a fresh key pair to XML files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography
{
    public class Crypto
    {
        /// <summary>
        /// Shared by all instances; Encrypt and Decrypt read these without taking KeysLock.
        /// </summary>
        private static RSACryptoServiceProvider _rsaPub;
        private static RSACryptoServiceProvider _rsaPriv;
        private static readonly object KeysLock = new object();

        public Crypto(string privateKey,string publicKey)
        {
            lock (KeysLock)
            {
                // Only the public key is checked, so keys passed to any later constructor are
                // ignored.
                if (_rsaPub == null)
                {
                    _rsaPub = OpenSslKey.DecodePemPubKey(publicKey);
                    _rsaPriv = OpenSslKey.DecodePem8Key(privateKey);
                }
            }
        }

        public static IEnumerable<string> GetKeyInjection(string publicKey, List<string> sigKeys)
        {
            // Only the PEM header and footer are removed, and Trim clears only the ends, so line
            // breaks inside the key body stay.
            var key = publicKey.Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "").Trim();

            var injectionKeys = new List<string>();
            foreach (var keys in sigKeys)
            {
                // Each signature key gives one entry, for example key "ABC" and signature key "S1"
                // give "ABC:S1".
                injectionKeys.Add($"{key}:{keys}");
            }

            return injectionKeys;
        }

        public byte[] Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // A null input becomes empty text, so an empty payload is encrypted instead of
                // GetBytes receiving null.
                text = string.Empty;
            }

            var byteList = Encoding.UTF8.GetBytes(text);
            // The true argument selects OAEP padding, which caps the plaintext length by key size;
            // longer input throws.
            var result = _rsaPub.Encrypt(byteList, true);

            return result;
        }

        public string Decrypt(string s)
        {
            // The string's UTF-8 bytes are taken as the ciphertext itself; no Base64 or hex
            // decoding happens here.
            var asciiCode = Encoding.UTF8.GetBytes(s);

            return Decrypt(asciiCode);
        }

        public string Decrypt(byte[] b)
        {
            // OAEP must match the padding Encrypt uses, or decryption throws.
            var result = _rsaPriv.Decrypt(b, true);
            return Encoding.UTF8.GetString(result);
        }

        /// <summary>
        /// Writes the public key and the full private key as XML; a failure is written to the
        /// console and thrown again, and a partial file may be left behind.
        /// </summary>
        public static void GenerateKeys(string publicKeyFileName, string privateKeyFileName)
        {
            StreamWriter publicKeyFile = null;
            StreamWriter privateKeyFile = null;
            RSACryptoServiceProvider rsa = null;

            try
            {
                var cspp = new CspParameters
                {
                    ProviderType = 1,
                    Flags = CspProviderFlags.UseArchivableKey,
                    KeyNumber = 1
                };

                rsa = new RSACryptoServiceProvider(cspp);
                var publicKeyText = rsa.ToXmlString(false);
                publicKeyFile = File.CreateText(publicKeyFileName);
                publicKeyFile.Write(publicKeyText);

                var privateKeyText = rsa.ToXmlString(true);
                privateKeyFile = File.CreateText(privateKeyFileName);
                privateKeyFile.Write(privateKeyText);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception generating a new key pair! More info:");
                Console.WriteLine(ex.Message);
                throw;
            }
            finally
            {
                publicKeyFile?.Close();
                privateKeyFile?.Close();
                rsa?.Dispose();
            }
        }
    }
}
