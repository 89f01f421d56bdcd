using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using QUAVONIX.Shell.Terminal.IngenicoApi.IngenicoECR;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Utils;
using Xunit;

namespace IngenicoApi.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void TlvFormatsParsesAndOrdersTags()
        {
            var tags = new List<Tuple<string, string, string>>
            {
                Tuple.Create("91", "", "0102030405060708"),
                Tuple.Create("8A", "02", "3030"),
                Tuple.Create("72", "", string.Concat(Enumerable.Repeat("AB", 130))),
            };

            var tlv = TlvUtils.FormatTlv(tags);
            Assert.StartsWith("91080102030405060708" + "8A023030" + "728182ABAB", tlv);

            var parsed = TlvUtils.ParseTlv(tlv + "9F360200AA");
            Assert.Equal(new[] { "91", "8A", "72", "9F36" }, parsed.Select(t => t.Item1));
            Assert.Equal(Tuple.Create("9F36", "02", "00AA"), parsed[3]);
            Assert.Equal(tags[2].Item3, parsed[2].Item3);

            Assert.Equal(new[] { "8A", "72", "91", "9F36" }, TlvUtils.GetTagSequence(parsed, new[] { 0x8A, 0x71, 0x72, 0x91, 0x9F36 }).Select(t => t.Item1));

            // Without lengths from the values, the given length is written.
            Assert.Equal("9F390180", TlvUtils.FormatTlv(new[] { Tuple.Create("9F39", "01", "80") }, false));
        }

        [Fact]
        public void CardBrandComesFromTheNumber()
        {
            Assert.Equal("Visa", CardDetection.DetectCardType(";4111111111111111"));
            Assert.Equal("MasterCard", CardDetection.DetectCardType("5500000000000004"));
            Assert.Equal("MasterCard", CardDetection.DetectCardType("2221000000000009"));
            Assert.Equal("Amex", CardDetection.DetectCardType("378282246310005"));
            Assert.Equal("Discover", CardDetection.DetectCardType("6011111111111117"));
            Assert.Equal("JCB", CardDetection.DetectCardType("3530111333300000"));
            Assert.Equal("DinersClub", CardDetection.DetectCardType("30569309025904"));
            Assert.Equal("Unknown", CardDetection.DetectCardType("9999"));
            Assert.False(CardDetection.IsMasterCardNumber("4111111111111111"));
        }

        [Fact]
        public void CapabilityFlagsAreBitsOfTheTags()
        {
            var capability = new TerminalCapability();
            capability.ReadConfig(" e0f8c8 ");
            Assert.True(capability.HasOnlinePIN && capability.HasOfflinePIN && capability.HasSignature && capability.HasNoCVM);

            var copy = (TerminalCapability)capability.Clone();
            copy.HasOnlinePIN = false;
            Assert.Equal("E0B8C8", copy.Tags);
            copy.HasOfflinePIN = false;
            copy.HasSignature = false;
            Assert.Equal("E008C8", copy.Tags);
            Assert.False(copy.HasOfflinePIN || copy.HasSignature || copy.HasOnlinePIN);
            Assert.Equal("E0F8C8", capability.Tags);
        }

        private static string Encode(int x, int y)
        {
            var value = (x << 9) | y;
            return new string(new[] { (char)(0x20 + (value >> 12)), (char)(0x20 + ((value >> 6) & 0x3F)), (char)(0x20 + (value & 0x3F)) });
        }

        [Fact]
        public void DecodedSignatureGivesAnImageOfTheAskedSize()
        {
            var ascii = new StringBuilder();
            ascii.Append(Encode(10, 10)).Append(Encode(200, 60)).Append(Encode(400, 20)).Append('p').Append(Encode(50, 100)).Append(Encode(60, 110));

            var png = Signature.Decode3ByteAsciiSignature(ascii.ToString()).GetNormalizedImage(540, 100);

            using (var image = (Bitmap)new ImageConverter().ConvertFrom(png))
            {
                Assert.Equal(new Size(540, 100), image.Size);
                // The first point lands in the top left corner.
                Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(539, 99).ToArgb());
            }
            Assert.Null(Signature.Decode3ByteAsciiSignature("").GetNormalizedImage(10, 10));
        }
    }
}
