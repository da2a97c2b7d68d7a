/*
 * Runs the program without a wrapper, so only paths that need no gateway are checked: simulate
 * mode, input refused before any contact, and the form of the log. Each test starts a process
 * through Till.Sale and reads back its exit code, output fields and log.
 */
using System;

using Xunit;

namespace satin_nab.Tests
{
    //////////////////////////////////////////////////////////////////////
    // The jobs, through the built program as Satin starts it.
    //////////////////////////////////////////////////////////////////////
    public class JobTests
    {
        [Fact]
        public void SimulatedSaleIsApprovedWithNothingSent()
        {
            // The sale's amount=1050 cents is logged as 10.50 AUD, and expiry=3/29 as 03/2029. The
            // txnID is SIM followed by fourteen digits.
            Till till = Till.Sale("mode=simulate");

            Assert.Equal(0, till.ExitCode);
            Assert.Equal("0", till.Field("ErrorID"));
            Assert.Equal("SIMULATED - no transaction was sent to NAB", till.Field("Message"));
            Assert.Equal("yes", till.Field("approved"));
            Assert.Equal("SIMULATED Approved", till.Field("responseText"));
            Assert.Matches(@"^SIM\d{14}$", till.Field("txnID"));
            Assert.Contains("10.50 AUD", till.Log);
            Assert.Contains("expiry    = 03/2029", till.Log);
            Assert.Contains("4111xxxxxxxx1111", till.Log);
        }

        /// <summary>
        /// Each case replaces or removes one sale default. "card=-" drops the card, which is
        /// expected as ErrorID 3. The repeated "amount=5" is a name given twice, which
        /// getParameters throws on, and it is expected as ErrorID 13 like the other bad values.
        /// </summary>
        [Theory]
        [InlineData(3, "card=-")]
        [InlineData(13, "amount=10.50")]
        [InlineData(13, "amount=-5")]
        [InlineData(13, "amount=")]
        [InlineData(13, "expiry=13/27")]
        [InlineData(13, "mode=live")]
        [InlineData(13, "amount=5", "amount=5")]
        public void BadInputIsRefusedBeforeAnyContact(int errorId, params string[] given)
        {
            Till till = Till.Sale(given);

            // Exit code 255 with no approved field marks a refusal made before any approval result
            // was written.
            Assert.Equal(255, till.ExitCode);
            Assert.Equal(errorId.ToString(), till.Field("ErrorID"));
            Assert.False(string.IsNullOrEmpty(till.Field("Message")));
            Assert.Null(till.Field("approved"));
        }

        [Fact]
        public void LogIsTimeStampedAndMasked()
        {
            // The stray argument has no '=', so the program logs a warning for it. The undecodable
            // password must still stay out of the log.
            Till till = Till.Sale("mode=test", "password=not-base64!", "stray");
            string[] lines = till.Log.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // Every non-empty line must begin with a yyyy-MM-dd HH:mm:ss time stamp and a space.
            Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ", l));
            Assert.Contains(lines, l => l.Contains("satin-nab.exe   *** TEST MODE"));
            Assert.Contains(lines, l => l.Contains("--- parameters received ---"));
            Assert.Contains(lines, l => l.Contains("WARNING: argument 'stray' has no '='"));
            Assert.DoesNotContain(Till.Card, till.Log);
            Assert.DoesNotContain(Till.Cvv, till.Log);
            Assert.DoesNotContain("not-base64!", till.Log);

            // The header is for test and simulate only.
            Assert.DoesNotContain("--- parameters received ---", Till.Sale("password=not-base64!").Log);
        }
    }
}
