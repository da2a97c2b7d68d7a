/*
 * Runs charges through the gateway that the wrapper command starts, in test and normal mode, and
 * checks exit codes, output fields and the log. Each charge goes through Till.Sale with the
 * wrapper's path and options placed ahead of the program's own command. The wrapper is therefore
 * the process started, and the program and its sale arguments run inside it.
 */
using System;
using System.IO;
using System.Linq;

using Xunit;

namespace satin_nab.Tests
{
    //////////////////////////////////////////////////////////////////////
    // Charges in test and normal mode, through stubs/with-gateway and the
    // stand-in gateway it starts. The gateway accepts merchant m1, key k1
    // and Till.Password.
    //////////////////////////////////////////////////////////////////////
    public class GatewayTests
    {
        /// <summary>
        /// The wrapper is found four folders above the test binary's folder, under
        /// stubs/with-gateway.
        /// </summary>
        private static readonly string Wrapper = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "with-gateway"));

        /// <summary>
        /// "stopped" is not passed to the program. It becomes the wrapper's --stopped option and is
        /// dropped from the sale arguments. Every other given string goes to the sale, where it
        /// replaces that name's default.
        /// </summary>
        private static Till Charge(params string[] given)
        {
            // The wrapper's secret is the same as the sale's password. A charge therefore
            // authenticates unless a test gives the program another password.
            string[] options = new string[] { Wrapper, "--merchant", "m1", "--keyid", "k1", "--secret", Till.Password };
            return Till.Sale(given.Contains("stopped") ? options.Concat(new string[] { "--stopped" }).ToArray() : options,
                given.Where(g => g != "stopped").ToArray());
        }

        [Theory]
        [InlineData("test")]
        [InlineData("normal")]
        public void ChargeIsApproved(string mode)
        {
            Till till = Charge("mode=" + mode);

            Assert.Equal(0, till.ExitCode);
            Assert.Equal("0", till.Field("ErrorID"));
            Assert.Equal("Approved", till.Field("Message"));
            Assert.Equal("yes", till.Field("approved"));
            // The approval is six word characters, and the response code is 00.
            Assert.Matches(@"^AUTHORIZED approval \w{6} code 00$", till.Field("responseText"));
            Assert.Matches(@"^\w+$", till.Field("txnID"));
            Assert.NotEqual("0", till.Field("txnID"));
        }

        /// <summary>
        /// Every refusal here exits with 1, not the 255 of input refused before contact. A
        /// well-formed base64 password that differs from the wrapper's secret gives ErrorID 10, and
        /// so does one that cannot be decoded. "stopped" expects ErrorID 4 with a message that the
        /// card was not charged.
        /// </summary>
        [Theory]
        [InlineData(0, "responseText", "DECLINED EXPIRED_CARD", "expiry=01/20")]
        [InlineData(15, "Message", "paymentInformation.card.number", "card=4111111111111112")]
        [InlineData(15, "Message", "orderInformation.amountDetails.totalAmount", "amount=0")]
        [InlineData(10, "Message", "Authentication failed", "password=b3RoZXI=")]
        [InlineData(10, "Message", "not a valid NAB shared secret", "password=not-base64!")]
        [InlineData(4, "Message", "The card was NOT charged", "stopped")]
        public void BankRefusalIsNotApproved(int errorId, string name, string text, string given)
        {
            Till till = Charge("mode=test", given);

            Assert.Equal(1, till.ExitCode);
            Assert.Equal(errorId.ToString(), till.Field("ErrorID"));
            Assert.Equal("no", till.Field("approved"));
            Assert.Contains(text, till.Field(name));
        }

        [Fact]
        public void TestModeLogShowsTheExchangeMasked()
        {
            Till till = Charge("mode=test");

            // The log names the sandbox URL, shows the card with only four digits at each end and
            // records the HTTP 201 reply. The full card, CVV and password never appear in it.
            Assert.Contains("Sending charge to https://" + NabClient.SandboxHost + "/pts/v2/payments", till.Log);
            Assert.Contains("card=4111xxxxxxxx1111", till.Log);
            Assert.Contains("NAB responded HTTP 201: {", till.Log);
            Assert.DoesNotContain(Till.Card, till.Log);
            Assert.DoesNotContain(Till.Cvv, till.Log);
            Assert.DoesNotContain(Till.Password, till.Log);
        }
    }
}
