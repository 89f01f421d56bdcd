/*
 * Tests helpers of the Ingenico API: TLV formatting, parsing and ordering, card brand detection
 * from the number, terminal capability flags kept as bits of a hex tag string, and decoding of a
 * 3-byte ASCII signature into a PNG of a given size. The TLV test also follows fields in the
 * terminal's own format through ParseEmvTags, FormatTlv and back through ParseTlv.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using QUAVONIX.Shell.Terminal.IngenicoApi;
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
            // An empty length makes FormatTlv take it from the value: 16 hex digits give 08. The
            // 260-digit value of tag 72 is 130 bytes, written 8182, because BER-TLV lengths above
            // 127 take the long form, 81 and then one length byte.
            var tags = new List<Tuple<string, string, string>>
            {
                Tuple.Create("91", "", "0102030405060708"),
                Tuple.Create("8A", "02", "3030"),
                Tuple.Create("72", "", string.Concat(Enumerable.Repeat("AB", 130))),
            };

            var tlv = TlvUtils.FormatTlv(tags);
            Assert.StartsWith("91080102030405060708" + "8A023030" + "728182ABAB", tlv);

            // The appended 9F36 item shows that a two-byte tag is recognised when parsing, and the
            // 130-byte value of 72 comes back whole.
            var parsed = TlvUtils.ParseTlv(tlv + "9F360200AA");
            Assert.Equal(new[] { "91", "8A", "72", "9F36" }, parsed.Select(t => t.Item1));
            Assert.Equal(Tuple.Create("9F36", "02", "00AA"), parsed[3]);
            Assert.Equal(tags[2].Item3, parsed[2].Item3);

            // The parsed items come back in the order of the given tag numbers. 0x71 is skipped
            // because no such item was parsed.
            Assert.Equal(new[] { "8A", "72", "91", "9F36" }, TlvUtils.GetTagSequence(parsed, new[] { 0x8A, 0x71, 0x72, 0x91, 0x9F36 }).Select(t => t.Item1));

            // Without lengths from the values, the given length is written.
            Assert.Equal("9F390180", TlvUtils.FormatTlv(new[] { Tuple.Create("9F39", "01", "80") }, false));

            // An ASCII field from the terminal goes in as the hex of its bytes.
            var fields = IngenicoApiBase.ParseEmvTags("T50:0B:aVISA CREDIT\u001cT9F02:06:h000000001000");
            var read = TlvUtils.ParseTlv(TlvUtils.FormatTlv(fields, false));
            Assert.Equal(Tuple.Create("50", "0B", "5649534120435245444954"), read[0]);
            Assert.Equal(Tuple.Create("9F02", "06", "000000001000"), read[1]);
        }

        [Fact]
        public void CardBrandComesFromTheNumber()
        {
            // A leading ; is ignored. 2221 counts as MasterCard as well as 55, and a number with
            // no known prefix gives Unknown.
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
            // Surrounding spaces and lower case are accepted, and e0f8c8 sets all four flags.
            capability.ReadConfig(" e0f8c8 ");
            Assert.True(capability.HasOnlinePIN && capability.HasOfflinePIN && capability.HasSignature && capability.HasNoCVM);

            var copy = (TerminalCapability)capability.Clone();
            // Clearing online PIN turns F8 into B8, removing 0x40. Clearing offline PIN and
            // signature together removes 0xB0 more, leaving 08. The original still reads E0F8C8,
            // so Clone gives a copy that changes on its own.
            copy.HasOnlinePIN = false;
            Assert.Equal("E0B8C8", copy.Tags);
            copy.HasOfflinePIN = false;
            copy.HasSignature = false;
            Assert.Equal("E008C8", copy.Tags);
            Assert.False(copy.HasOfflinePIN || copy.HasSignature || copy.HasOnlinePIN);
            Assert.Equal("E0F8C8", capability.Tags);
        }

        [Fact]
        public void DecodedSignatureGivesAnImageOfTheAskedSize()
        {
            // A stroke from (100,50) right by 10 three times, then one from (100,60) moving by (-10,+3).
            var png = Signature.Decode3ByteAsciiSignature("`,&B! 0! 0! 0p`,'D^ Sp").GetNormalizedImage(401, 131);

            // The points span x 90 to 130 and y 50 to 63, which is 40 by 13 units. At ten pixels a
            // unit, with the smallest point at 0, they fill exactly 401 by 131 pixels.
            using (var image = (Bitmap)new ImageConverter().ConvertFrom(png))
            {
                Assert.Equal(new Size(401, 131), image.Size);
                // Ten pixels a unit: the first stroke runs along the top from x 100 to 400, the
                // second from (100,100) to (0,130).
                Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(250, 0).ToArgb());
                Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(50, 115).ToArgb());
                // (50,0) lies left of where the first stroke starts, and (250,65) lies between the
                // two strokes, so both stay white.
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(50, 0).ToArgb());
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(250, 65).ToArgb());
            }
            // An empty string decodes to no strokes, and GetNormalizedImage then gives null rather
            // than a blank image.
            Assert.Null(Signature.Decode3ByteAsciiSignature("").GetNormalizedImage(10, 10));
        }
    }
}
