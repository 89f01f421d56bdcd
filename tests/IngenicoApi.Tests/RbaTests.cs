/*
 * Tests the RBA path of the Ingenico API without a device: EMV tag parsing, the decision taken on
 * the second generate AC message, and a connect that must fail. Each test gets a fresh IPP320 on
 * the port name COM_NONE, with a cancel callback that records reasons in _cancels. Dispose
 * releases the terminal before its log. Terminal messages are built as a code followed by fields,
 * each ended by the 0x1C separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUAVONIX.Shell.Terminal.IngenicoApi;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Rba;
using Xunit;

namespace IngenicoApi.Tests
{
    public class RbaTests : IDisposable
    {
        private const char Fs = (char)0x1C;

        private readonly PinPadActivityLog _logger = new PinPadActivityLog();
        private readonly List<CancelReasons> _cancels = new List<CancelReasons>();
        private readonly IngenicoRbaIPP320 _terminal;

        public RbaTests()
        {
            // Only the cancel callback does anything here. The other callbacks are empty
            // delegates.
            _terminal = new IngenicoRbaIPP320("COM_NONE", delegate { }, (reason, comment) => _cancels.Add(reason), delegate { },
                115200, "None", 1, 8, 10, _logger);
        }

        public void Dispose()
        {
            _terminal.Dispose();
            _logger.Dispose();
        }

        private static string Message(params string[] fields)
        {
            // Message("A", "B") gives 33.05.0000, FS, A, FS, B, FS. Every field is followed by the
            // separator, the last one included.
            return "33.05.0000" + Fs + string.Join(Fs.ToString(), fields) + Fs;
        }

        [Fact]
        public void ParseEmvTagsReadsTheTerminalsTagFields()
        {
            // Each field reads T, tag, length, then h for hex or a for ASCII, then the value. By
            // default the D field is left out, a colon inside an ASCII value stays in the value,
            // and a bare T84 with no length or value is dropped.
            var tags = IngenicoApiBase.ParseEmvTags("33.03.0000" + Fs + "T9F26:08:h0102030405060708" + Fs + "T5F20:0A:aSMITH/JOHN" + Fs +
                                                    "D1003:01:aA" + Fs + "T9F1E:08:ah:m:s" + Fs + "T84");

            Assert.Equal(new[] { "9F26", "5F20", "9F1E" }, tags.Select(t => t.Item1));
            Assert.Equal(Tuple.Create("9F26", "08", "0102030405060708"), tags[0]);
            Assert.Equal("SMITH/JOHN", tags[1].Item3);
            Assert.Equal("h:m:s", tags[2].Item3);
            // With true as the second argument the D field is kept as well, named without its D
            // and in message order.
            Assert.Equal(new[] { "9F26", "5F20", "1003", "9F1E" },
                IngenicoApiBase.ParseEmvTags("33.03.0000" + Fs + "T9F26:08:h01" + Fs + "T5F20:0A:aX" + Fs + "D1003:01:aA" + Fs + "T9F1E:08:aY", true).Select(t => t.Item1));
        }

        [Fact]
        public void SecondGenerateAcDecidesTheCardResponse()
        {
            // The response comes from tag 8A together with field D1003. 3030 with A gives
            // Approved, 3030 with Y gives Offline, and 3035 gives Declined; none of these three
            // calls the cancel callback.
            _terminal.OnAc2Received(Message("T8A:02:h3030", "D1003:01:aA"));
            Assert.Equal(TransactionResponse.Approved, _terminal.CardResponse);

            // Approved by the card but not online: a stand-in approval.
            _terminal.OnAc2Received(Message("T8A:02:h3030", "D1003:01:aY"));
            Assert.Equal(TransactionResponse.Offline, _terminal.CardResponse);

            _terminal.OnAc2Received(Message("T8A:02:h3035", "D1003:01:aA"));
            Assert.Equal(TransactionResponse.Declined, _terminal.CardResponse);
            Assert.Empty(_cancels);

            // D1003 E with D1010 CRPRE declines even with 3030, and raises exactly one cancel,
            // CardRemoved.
            _terminal.OnAc2Received(Message("T8A:02:h3030", "D1003:01:aE", "D1010:05:aCRPRE"));
            Assert.Equal(TransactionResponse.Declined, _terminal.CardResponse);
            Assert.Equal(CancelReasons.CardRemoved, Assert.Single(_cancels));
        }

        [Fact]
        public void ConnectWithoutDeviceFails()
        {
            // COM_NONE names no port, so Connect answers false and leaves the port closed.
            Assert.False(_terminal.Connect());
            Assert.False(_terminal.IsPortOpen);

            // The failed connect keeps the caller's events and the wait handles for a later one.
            _terminal.OnAc2Received(Message("T8A:02:h3030", "D1003:01:aE", "D1010:05:aCRPRE"));
            Assert.Equal(CancelReasons.CardRemoved, Assert.Single(_cancels));

            // The USB model built with these two ids also fails to connect when no such device
            // answers, and the using block disposes it.
            using (var usb = new IngenicoRbaIsc250(delegate { }, delegate { }, delegate { }, delegate { }, 0x0B00, 0x0074, _logger))
            {
                Assert.False(usb.Connect());
            }
        }
    }
}
