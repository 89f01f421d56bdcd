/*
 * Tests the OPOS (UIA) path through the static IngenicoPa and a subclass of IngenicoUiaApi that
 * makes TransactionAmount readable. IngenicoPa is static, so the constructor sets its key and
 * signature key names for each test. Dispose clears OnSubscribe and deletes the jpos file, so no
 * test sees another's hook or file. Ready is driven through its answers by writing or removing
 * ijpos.xml, and the reader's events are fired by reading the stub's private event fields through
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OposStubs;
using QUAVONIX.Shell.Terminal.IngenicoApi;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using QUAVONIX.Shell.Terminal.IngenicoApi.Uia;
using Xunit;

namespace IngenicoApi.Tests
{
    /// <summary>
    /// Drives the OPOS (UIA) path against the device stand-ins, wired as a caller does it.
    /// </summary>
    public class UiaTests : IDisposable
    {
        private const string Profile = "TestProfile";

        /// <summary>
        /// The path lies under the common application data folder, so the tests write and delete a
        /// file that is shared by the whole machine.
        /// </summary>
        private static readonly string JposFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ingenico", "TeliumOPOS", "res", "ijpos.xml");

        private readonly PinPadActivityLog _logger = new PinPadActivityLog();
        private readonly List<CancelReasons> _cancels = new List<CancelReasons>();
        private readonly UiaApi _api;

        private class UiaApi : IngenicoUiaApi
        {
            public UiaApi(TransactionCanceled canceled, PinPadActivityLog logger) : base(delegate { }, canceled, delegate { }, delegate { }, logger)
            {
            }

            public decimal Amount => TransactionAmount;
        }

        public UiaTests()
        {
            _api = new UiaApi((reason, comment) => _cancels.Add(reason), _logger);
            IngenicoPa.PublicKey = "-----BEGIN PUBLIC KEY-----\nMFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBAK\n-----END PUBLIC KEY-----";
            IngenicoPa.SigKeys = new List<string> { "SIG1" };
        }

        public void Dispose()
        {
            IngenicoPa.OnSubscribe = null;
            File.Delete(JposFile);
            _logger.Dispose();
        }

        private static void WriteJpos(string logicalName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(JposFile));
            // Writes a minimal entries file with one entry carrying the given logicalName. Ready
            // succeeds only when that name is MSR_ followed by the profile.
            File.WriteAllText(JposFile, $"<JposEntries><JposEntry logicalName=\"{logicalName}\" /></JposEntries>");
        }

        [Fact]
        public void ReadyClaimsTheDevicesAndHooksTheirEvents()
        {
            // With no subscriber, Ready answers EnoUia. Once one is set, a missing file gives
            // EWrongJposFile and an entry for another profile gives EBadProfileName; in neither
            // case is the subscriber called.
            IngenicoPa.OnSubscribe = null;
            Assert.Equal(IngenicoPa.EnoUia, IngenicoPa.Ready(Profile));

            var subscribed = 0;
            IngenicoPa.OnSubscribe = () => { subscribed++; _api.IngePaSubscribe(); };
            File.Delete(JposFile);
            Assert.Equal(IngenicoPa.EWrongJposFile, IngenicoPa.Ready(Profile));
            WriteJpos("MSR_OtherProfile");
            Assert.Equal(IngenicoPa.EBadProfileName, IngenicoPa.Ready(Profile));
            Assert.Equal(0, subscribed);

            WriteJpos("MSR_" + Profile);
            // With MSR_TestProfile present, Ready calls the subscriber once, claims all four
            // devices, and enables signature capture and the reader's data events. A second call
            // with true answers EReady as well.
            Assert.Equal(IngenicoPa.EReady, IngenicoPa.Ready(Profile));
            Assert.Equal(1, subscribed);
            Assert.True(IngenicoPa.Msr.Claimed && IngenicoPa.PinPad.Claimed && IngenicoPa.SigCap.Claimed && IngenicoPa.LineDisplay.Claimed);
            Assert.True(IngenicoPa.SigCap.DeviceEnabled && IngenicoPa.Msr.DataEventEnabled);
            Assert.Equal(IngenicoPa.EReady, IngenicoPa.Ready(Profile, true));

            // A failed card read reported by the reader reaches the API as a cancel.
            var dataEvent = (DataEventHandler)typeof(OposDevice).GetField("DataEvent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(IngenicoPa.Msr);
            dataEvent(0);
            Assert.Equal(CancelReasons.UnexpectedData, Assert.Single(_cancels));

            // Debit needs track 2: a debit card whose tracks cannot be read is refused, swiped or
            // inserted.
            _api.PaymentType = PaymentType.Debit;
            // Status 1 reads the stub's track data, which is empty, so the debit payment is
            // cancelled a second time with UnexpectedData.
            dataEvent(1);
            Assert.Equal(new[] { CancelReasons.UnexpectedData, CancelReasons.UnexpectedData }, _cancels.ToArray());
            var directIoEvent = (DirectIOEventHandler)typeof(OposDevice).GetField("DirectIOEvent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(IngenicoPa.Msr);
            // The inserted-card path is driven through DirectIO event 103 with a chip data string
            // of one field. The count staying at two shows that this path records no further
            // cancel.
            var firstGenerateAc = 2;
            var chipData = "\x1CTFF21:08:hAAAAAAAA\x1C";
            directIoEvent(103, ref firstGenerateAc, ref chipData);
            Assert.Equal(2, _cancels.Count);
        }

        [Fact]
        public void StartPaymentReadiesAPayment()
        {
            // StartPayment records the payment type and the amount, enables the reader and sets
            // FlowStarted.
            _api.StartPayment(PaymentType.Credit, TransactionType.Sale, 12.34m, false, true, false);

            Assert.Equal(PaymentType.Credit, _api.PaymentType);
            Assert.Equal(12.34m, _api.Amount);
            Assert.True(IngenicoPa.Msr.DeviceEnabled);
            Assert.True(IngenicoPa.FlowStarted);
        }

        [Fact]
        public void StatusTextsNameTheProblem()
        {
            // EReady maps to an empty string, and the bad-profile text quotes the profile in
            // single quotes. Any code that is not known gives Unknown error.
            Assert.Equal("", IngenicoPa.Status(IngenicoPa.EReady, Profile));
            Assert.Equal("Device is configured in no UIA mode", IngenicoPa.Status(IngenicoPa.EnoUia, Profile));
            Assert.Equal("Device is disconnected", IngenicoPa.Status(IngenicoPa.EOffLine, Profile));
            Assert.Contains("'" + Profile + "'", IngenicoPa.Status(IngenicoPa.EBadProfileName, Profile));
            Assert.Equal("Unknown error", IngenicoPa.Status(12345, Profile));
        }
    }
}
