using System;
using System.Globalization;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces
{
    /// <summary>
    /// EMV terminal capabilities (tag 9F33) for one AID. Tags holds them as 6 hex digits, and the
    /// CVM flags read and write the bits of its second byte.
    /// </summary>
    public class TerminalCapability : ICloneable
    {
        private const int OfflinePinBits = 0x90;
        private const int OnlinePinBit = 0x40;
        private const int SignatureBit = 0x20;
        private const int NoCvmBit = 0x08;

        public string Tags { get; set; }

        public decimal? NeedSignatureLimit { get; set; }

        public string USCommonDebitCardType { get; set; }

        public bool HasOnlinePIN
        {
            get { return HasCvm(OnlinePinBit); }
            set { SetCvm(OnlinePinBit, value); }
        }

        /// <summary>
        /// Plaintext and enciphered offline PIN together.
        /// </summary>
        public bool HasOfflinePIN
        {
            get { return HasCvm(OfflinePinBits); }
            set { SetCvm(OfflinePinBits, value); }
        }

        public bool HasSignature
        {
            get { return HasCvm(SignatureBit); }
            set { SetCvm(SignatureBit, value); }
        }

        public bool HasNoCVM
        {
            get { return HasCvm(NoCvmBit); }
            set { SetCvm(NoCvmBit, value); }
        }

        /// <summary>
        /// The per-AID configuration value is the capabilities as 6 hex digits, for example "E0F8C8".
        /// </summary>
        public void ReadConfig(string value)
        {
            Tags = value.Trim().ToUpperInvariant();
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        private int CvmByte
        {
            get { return int.Parse(Tags.Substring(2, 2), NumberStyles.HexNumber); }
            set { Tags = Tags.Substring(0, 2) + value.ToString("X2") + Tags.Substring(4); }
        }

        private bool HasCvm(int bits)
        {
            return (CvmByte & bits) != 0;
        }

        private void SetCvm(int bits, bool on)
        {
            CvmByte = on ? CvmByte | bits : CvmByte & ~bits;
        }
    }
}
