using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QUAVONIX.Shell.Terminal.IngenicoApi.Utils
{
    /// <summary>
    /// EMV tags as tuples of (tag, length in hex, value in hex or ASCII), and their BER-TLV hex form.
    /// </summary>
    public static class TlvUtils
    {
        /// <summary>
        /// Joins the tags into one TLV hex string. With lengthFromValue each length is worked out
        /// from the value, as for the terminal's tag lists, where a tag can come with an empty
        /// length; without it the length given in the tuple is written.
        /// </summary>
        public static string FormatTlv(IEnumerable<Tuple<string, string, string>> tags, bool lengthFromValue = true)
        {
            var tlv = new StringBuilder();
            foreach (var tag in tags)
            {
                var value = tag.Item3 ?? string.Empty;
                // The terminal sends some tags as ASCII: a value as many characters long as its
                // given length, or not an even run of hex digits, goes in as its ASCII bytes.
                var ascii = value.Length % 2 != 0 || !value.All(Uri.IsHexDigit)
                    || int.TryParse(tag.Item2, NumberStyles.HexNumber, null, out var given) && given > 0 && given == value.Length;
                if (ascii)
                    value = string.Concat(Encoding.ASCII.GetBytes(value).Select(b => b.ToString("X2")));
                var length = lengthFromValue || ascii ? value.Length / 2 : int.Parse(tag.Item2, NumberStyles.HexNumber);
                tlv.Append(tag.Item1);
                if (length > 0xFF)
                {
                    tlv.Append("82").Append(length.ToString("X4"));
                }
                else
                {
                    tlv.Append(length > 0x7F ? "81" : "").Append(length.ToString("X2"));
                }
                tlv.Append(value);
            }
            return tlv.ToString();
        }

        /// <summary>
        /// Splits a TLV hex string, such as the host's EMV data, into tags.
        /// </summary>
        public static List<Tuple<string, string, string>> ParseTlv(string tlv)
        {
            var tags = new List<Tuple<string, string, string>>();
            var pos = 0;
            while (pos + 4 <= tlv.Length)
            {
                var tagStart = pos;
                // A first tag byte with all five low bits set is followed by more tag bytes, each
                // but the last with its high bit set.
                if ((ReadByte(tlv, ref pos) & 0x1F) == 0x1F)
                {
                    while ((ReadByte(tlv, ref pos) & 0x80) != 0)
                    {
                    }
                }
                var tag = tlv.Substring(tagStart, pos - tagStart).ToUpperInvariant();
                var length = ReadByte(tlv, ref pos);
                if (length > 0x7F)
                {
                    var lengthBytes = length & 0x7F;
                    length = 0;
                    for (var i = 0; i < lengthBytes; i++)
                    {
                        length = (length << 8) | ReadByte(tlv, ref pos);
                    }
                }
                tags.Add(Tuple.Create(tag, length.ToString("X2"), tlv.Substring(pos, length * 2).ToUpperInvariant()));
                pos += length * 2;
            }
            return tags;
        }

        /// <summary>
        /// The listed tags, in the order of tagIds; a tag that is absent is left out.
        /// </summary>
        public static List<Tuple<string, string, string>> GetTagSequence(List<Tuple<string, string, string>> tags, int[] tagIds)
        {
            return tagIds.SelectMany(id => tags.Where(t => t.Item1 == id.ToString("X"))).ToList();
        }

        private static int ReadByte(string hex, ref int pos)
        {
            var value = int.Parse(hex.Substring(pos, 2), NumberStyles.HexNumber);
            pos += 2;
            return value;
        }
    }
}
