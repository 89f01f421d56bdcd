/*
 * Tests the RSA helpers and the pin pad activity log. Keys for the PEM path come from the openssl
 * command line, so openssl must be on the path. GenerateKeys is checked for XML key files that
 * hold the private exponent only in the private one. The log tests rely on the configured log file
 * at /tmp/pinpad-test.log and on writes that land some time after the call, which is why they poll
 * the file's size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QUAVONIX.Shell.Terminal.IngenicoApi;
using QUAVONIX.Shell.Terminal.IngenicoApi.Cryptography;
using Xunit;

// The activity logs of the tests share one file, and each writes it from a thread of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IngenicoApi.Tests
{
    public class CryptoAndLogTests
    {
        /// <summary>
        /// Writes the input to openssl's standard input, with null sent as nothing. It then closes
        /// the input so the command sees its end, and returns all that it printed.
        /// </summary>
        private static string OpenSsl(string arguments, string input = null)
        {
            var startInfo = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(startInfo))
            {
                process.StandardInput.Write(input ?? "");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void PemKeysEncryptAndDecrypt()
        {
            // The public key is derived by piping the private PEM into openssl pkey -pubout, so
            // the two always form a pair.
            var privateKey = OpenSsl("genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:1024");
            var publicKey = OpenSsl("pkey -pubout", privateKey);
            Assert.Contains("BEGIN PRIVATE KEY", privateKey);

            var crypto = new Crypto(privateKey, publicKey);
            Assert.Equal("4111111111111111=2512", crypto.Decrypt(crypto.Encrypt("4111111111111111=2512")));

            // Each key name comes back as base64 text, then a colon and the name, in the order
            // given. The pattern allows only base64 characters and whitespace before :K1.
            var injection = Crypto.GetKeyInjection(publicKey, new System.Collections.Generic.List<string> { "K1", "K2" });
            Assert.Collection(injection,
                key => Assert.Matches("^MI[A-Za-z0-9+/=\\s]+:K1$", key),
                key => Assert.EndsWith(":K2", key));
        }

        [Fact]
        public void GeneratedKeysAreWrittenAsXml()
        {
            // GetTempFileName creates both files empty, so GenerateKeys writes over files that
            // already exist. The finally block removes them even when an assertion fails.
            var publicFile = Path.GetTempFileName();
            var privateFile = Path.GetTempFileName();
            try
            {
                Crypto.GenerateKeys(publicFile, privateFile);
                Assert.StartsWith("<RSAKeyValue><Modulus>", File.ReadAllText(publicFile));
                Assert.Contains("<D>", File.ReadAllText(privateFile));
                Assert.DoesNotContain("<D>", File.ReadAllText(publicFile));
            }
            finally
            {
                File.Delete(publicFile);
                File.Delete(privateFile);
            }
        }

        [Fact]
        public void ActivityLogIsWrittenWhenTheSettingIsOn()
        {
            // The test configuration turns PINPADS_EVENT_LOG on and names the file.
            var logFile = "/tmp/pinpad-test.log";
            var marker = "marker " + Guid.NewGuid();
            // The starting size is taken because the file may hold lines from earlier runs. The
            // loop ends when the size changes, or after 50 tries of 100 ms, about five seconds.
            var lengthBefore = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            using (var log = new PinPadActivityLog())
            {
                log.WriteToEventLog(marker, false);
                // The logger opens the file for itself alone, so it is only looked at, not read,
                // until the message is in.
                for (var i = 0; i < 50 && (!File.Exists(logFile) || new FileInfo(logFile).Length == lengthBefore); i++)
                {
                    Thread.Sleep(100);
                }
                Thread.Sleep(200);
            }
            Assert.Contains(marker, File.ReadAllText(logFile));

            // While the log's path cannot be written, the messages wait in the queue, and closing
            // writes them all, the shutdown message last.
            using (var logger = new PinPadActivityLog())
            {
                // Putting a directory at the file's path makes it unwritable. Both messages are
                // written during the 300 ms pause, and the directory is removed before Dispose, so
                // closing can write them.
                File.Delete(logFile);
                Directory.CreateDirectory(logFile);
                logger.WriteToEventLog(marker + " one", false);
                logger.WriteToEventLog(marker + " two", false);
                Thread.Sleep(300);
                Directory.Delete(logFile);
            }
            var written = File.ReadAllText(logFile);
            // [\s\S]* lets the match cross line breaks, so the pattern checks only the order: one,
            // then two, then the shutdown line.
            Assert.Matches(marker + " one[\\s\\S]*" + marker + " two[\\s\\S]*Logger is shutting down!", written);
        }
    }
}
