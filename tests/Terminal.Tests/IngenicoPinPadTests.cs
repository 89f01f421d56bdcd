/*
 * Tests configuration and payment start with no device attached. Also checks how the per-AID EMV
 * settings in PinPadConfig become credit and debit capability tables. CapabilityProbe subclasses
 * IngenicoPinPad so a test can call ApplyEmvTerminalCapabilities after ConfigurePinPad and then
 * read both dictionaries, which are keyed by AID.
 */
using System.Collections.Generic;
using QUAVONIX.Shell.Terminal;
using QUAVONIX.Shell.Terminal.IngenicoApi.Interfaces;
using TorveRia.Terminal.Contracts;
using TorveRia.Terminal.Services;
using Xunit;

namespace Terminal.Tests
{
    public class IngenicoPinPadTests
    {
        private class CapabilityProbe : IngenicoPinPad
        {
            /// <summary>
            /// Filled by Apply. Each value carries the tag string, the card type and the signature
            /// limit that the assertions read.
            /// </summary>
            public readonly Dictionary<string, TerminalCapability> Credit = new Dictionary<string, TerminalCapability>();
            public readonly Dictionary<string, TerminalCapability> Debit = new Dictionary<string, TerminalCapability>();

            public void Apply()
            {
                ApplyEmvTerminalCapabilities(Credit, Debit);
            }
        }

        [Fact]
        public void ConfigureWithoutDeviceFails()
        {
            foreach (var isComPort in new[] { true, false })
            {
                // Both the COM path and the non-COM path are tried with a port name that does not
                // exist, and both must end with the same connection error.
                var response = TerminalIntegration.ConfigurePinPad(new PinPadConfig { IsComPort = isComPort, ComPortName = "COM_NONE" });
                Assert.False(response.IsSuccessful);
                Assert.Equal("Connection to the device failed.", response.ErrorMessage);
            }
        }

        [Fact]
        public void StartPaymentNeedsAConfiguredDevice()
        {
            var pinPad = new IngenicoPinPad();
            // Without a prior ConfigurePinPad, the call must report the missing device through
            // HasError and ErrorMessage rather than throw.
            pinPad.StartPayment(PaymentType.Credit, TransactionType.Sale, 1m);
            Assert.True(pinPad.HasError);
            Assert.Equal("Device is not connected.", pinPad.ErrorMessage);
        }

        [Fact]
        public void PerAidSettingsBecomeCapabilities()
        {
            var probe = new CapabilityProbe();
            // Configuration fails to connect here, yet the EMV settings must still be stored for
            // Apply to use.
            probe.ConfigurePinPad(new PinPadConfig
            {
                IsComPort = true,
                ComPortName = "COM_NONE",
                EmvOnlinePinCapabilityByAid = "A0000000031010=true; A0000000041010=0",
                EmvTerminalCapabilityForCreditByAid = "A0000000980840=E0F8C8;A0000000042203=e008c8;A0000000651010=E0B8C8;A0000000031010=",
                EmvVisaCommonDebitNoCVMLimit = 50m,
                EmvMasterCardCommonDebitNoCVMLimit = 25m,
            });
            probe.Apply();

            // Online PIN "true" gives E0F8C8 and "0" gives E0B8C8. The empty credit entry for the
            // same AID must not replace the online-PIN value, and the space after a semicolon must
            // be tolerated.
            Assert.Equal("E0F8C8", probe.Credit["A0000000031010"].Tags);
            Assert.Equal("E0B8C8", probe.Debit["A0000000041010"].Tags);
            // An explicit credit entry fills only the credit table, so the debit table gets no key
            // for that AID.
            Assert.Equal("E0B8C8", probe.Credit["A0000000651010"].Tags);
            Assert.False(probe.Debit.ContainsKey("A0000000651010"));
            var visa = probe.Credit["A0000000980840"];
            // The two common-debit AIDs take their card type and signature limit from the Visa and
            // MasterCard limits. The lower-case tag string must come back upper-cased.
            Assert.Equal(("Visa", 50m), (visa.USCommonDebitCardType, visa.NeedSignatureLimit));
            var masterCard = probe.Credit["A0000000042203"];
            Assert.Equal(("MasterCard", 25m, "E008C8"), (masterCard.USCommonDebitCardType, masterCard.NeedSignatureLimit, masterCard.Tags));

            // With no online-PIN settings the built-in table fills both.
            var defaults = new CapabilityProbe();
            defaults.ConfigurePinPad(new PinPadConfig { IsComPort = true, ComPortName = "COM_NONE" });
            defaults.Apply();
            Assert.Equal("E0B8C8", defaults.Credit["A0000001523010"].Tags);
            Assert.Equal("E0F8C8", defaults.Debit["A0000000041010"].Tags);
        }
    }
}
