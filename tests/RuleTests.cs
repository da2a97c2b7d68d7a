/*
 * Checks the rules directly, without starting the program: cents to dollars, expiry parsing,
 * masking, name=value parameters and the signed bearer token. The token test recomputes the
 * signature and decodes the header and claims with its own base64url helpers. This checks the
 * token's format apart from the code that builds it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

using Library;
using Newtonsoft.Json.Linq;
using Xunit;

namespace satin_nab.Tests
{
    //////////////////////////////////////////////////////////////////////
    // The rules the jobs rest on.
    //////////////////////////////////////////////////////////////////////
    public class RuleTests
    {
        /// <summary>
        /// Only whole cents are accepted, and leading spaces are trimmed: " 5" gives 0.05. A
        /// decimal point, a minus sign or an empty string is refused and leaves the amount null.
        /// </summary>
        [Theory]
        [InlineData("1050", "10.50")]
        [InlineData(" 5", "0.05")]
        [InlineData("0", "0.00")]
        [InlineData("10.50", null)]
        [InlineData("-5", null)]
        [InlineData("", null)]
        public void AmountIsWholeCentsAsDollars(string cents, string expected)
        {
            string amount, error;

            Assert.Equal(expected != null, PaymentRequest.TryConvertAmount(cents, out amount, out error));
            Assert.Equal(expected, amount);
        }

        /// <summary>
        /// The month must be 1 to 12 and is padded to two digits. A two-digit year becomes 20yy,
        /// while a one-digit year such as "3/7" is refused. Spaces around the slash are allowed.
        /// </summary>
        [Theory]
        [InlineData("3/27", "03", "2027")]
        [InlineData("03 / 2027", "03", "2027")]
        [InlineData("0/27", null, null)]
        [InlineData("13/27", null, null)]
        [InlineData("3/7", null, null)]
        [InlineData("", null, null)]
        public void ExpiryIsTwoDigitMonthAndFullYear(string expiry, string month, string year)
        {
            string m, y, error;

            Assert.Equal(month != null, PaymentRequest.TryParseExpiry(expiry, out m, out y, out error));
            Assert.Equal(month, m);
            Assert.Equal(year, y);
        }

        [Fact]
        public void CardAndSecretsAreMasked()
        {
            // The input is trimmed, then the first and last four digits are kept and the middle
            // becomes x. A nine-digit number is masked completely, and null gives "".
            Assert.Equal("4111xxxxxxxx1111", Mask.Pan(" 4111111111111111 "));
            Assert.Equal("xxxxxxxxx", Mask.Pan("411111111"));
            Assert.Equal("", Mask.Pan(null));

            // The CVV's digits stand inside the card number, which must still be masked whole.
            Assert.Equal("card=4012xxxxxxxx1881 cvv=*** pw=*****",
                Mask.Scrub("card=4012888888881881 cvv=888 pw=s3cr3t", "4012888888881881", "888", "s3cr3t"));
        }

        /// <summary>
        /// Each row holds a name, "m" for mandatory or "o" for optional, a default and a
        /// description.
        /// </summary>
        static readonly string[,] Rows = new string[,]
        {
            { "card", "m", "", "card number" },
            { "cvv", "m", "", "card validation value" },
            { "mode", "o", "normal", "mode" }
        };

        [Fact]
        public void ParametersAreReadByName()
        {
            // "--CARD= 41 " loses its dashes, is lowercased and has its value trimmed to "41".
            // "cvv=" counts as given with an empty value, so no error is raised. "stray" has no
            // '=' and is skipped.
            Dictionary<string, string> values = G.getParameters(new string[] { "--CARD= 41 ", "cvv=", "stray" }, Rows);

            Assert.Equal("41", values["card"]);
            Assert.Equal("", values["cvv"]);
            Assert.Equal("normal", values["mode"]);
            Assert.False(values.ContainsKey("error"));
            Assert.False(values.ContainsKey("stray"));

            // Both card and cvv are missing here, and the error lists each one as "name
            // (description)".
            Dictionary<string, string> missing = G.getParameters(new string[] { "mode=test" }, Rows);
            Assert.Equal("test", missing["mode"]);
            Assert.Contains("cvv (card validation value)", missing["error"]);

            // Names are lowercased before the duplicate check, so card and Card clash.
            Assert.ThrowsAny<Exception>(() => G.getParameters(new string[] { "card=1", "Card=2" }, Rows));
        }

        [Fact]
        public void TokenIsSignedWithTheDecodedSecret()
        {
            byte[] secret = Encoding.UTF8.GetBytes("shared secret");
            byte[] body = Encoding.UTF8.GetBytes("{\"a\":1}");
            // The secret is passed as base64, but the signature must be made with the decoded
            // bytes.
            string token = NabAuth.BuildAuthorization("k1", Convert.ToBase64String(secret), "m1",
                "host.example", "POST", "/pts/v2/payments", body);

            Assert.StartsWith("Bearer ", token);
            // After the seven characters of "Bearer " come three dot-separated base64url parts:
            // header, claims and signature.
            string[] parts = token.Substring(7).Split('.');

            using (HMACSHA256 hmac = new HMACSHA256(secret))
            using (SHA256 sha = SHA256.Create())
            {
                // The signature is HMAC-SHA256 over the text "header.claims".
                Assert.Equal(parts[2], Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))));

                JObject header = JObject.Parse(Decode(parts[0]));
                JObject claims = JObject.Parse(Decode(parts[1]));
                Assert.Equal("HS256", (string)header["alg"]);
                Assert.Equal("k1", (string)header["kid"]);
                // The digest is standard base64, not base64url, of the body's SHA-256 hash.
                Assert.Equal(Convert.ToBase64String(sha.ComputeHash(body)), (string)claims["digest"]);
                Assert.Equal("host.example", (string)claims["request-host"]);
                Assert.Equal("POST", (string)claims["request-method"]);
                Assert.Equal("/pts/v2/payments", (string)claims["request-resource-path"]);
                Assert.Equal("m1", (string)claims["v-c-merchant-id"]);
                // The token expires 120 seconds after it is issued.
                Assert.Equal((long)claims["iat"] + 120, (long)claims["exp"]);
            }

            // A secret that is not valid base64 throws before any signing.
            Assert.Throws<FormatException>(() => NabAuth.BuildAuthorization("k1", "not base64!", "m1",
                "host.example", "POST", "/pts/v2/payments", body));
        }

        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Decode(string part)
        {
            string b64 = part.Replace('-', '+').Replace('_', '/');
            // Padding brings the length up to a multiple of four. A length of 10 gets (4 - 2) % 4
            // = 2 '=' characters, and a length of 12 gets none.
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=')));
        }
    }
}
