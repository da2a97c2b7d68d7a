using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace satin_nab
{
    /// <summary>
    /// What was handed to the module, after conversion and validation.
    /// The amount is dollars here - NAB's direct API takes a decimal string.
    /// </summary>
    class PaymentRequest
    {
        public string Reference { get; set; }
        public string MerchantId { get; set; }
        public string KeyId { get; set; }
        public string Secret { get; set; }
        public string CardNumber { get; set; }
        public string ExpiryMonth { get; set; }
        public string ExpiryYear { get; set; }
        public string Cvv { get; set; }
        public string Amount { get; set; }
        public string Currency { get; set; }
        public string Mode { get; set; }

        //////////////////////////////////////////////////////////////////
        // NAB takes the amount as a decimal string with two decimal places
        // ("1.00"), in dollars and cents. Satin sends cents as an integer,
        // so convert with no floating point - "1050" -> "10.50" - whole
        // cents only, which is all a POS prices in.
        //////////////////////////////////////////////////////////////////
        public static bool TryConvertAmount(string cents, out string amount, out string error)
        {
            amount = null;
            error = null;

            if (string.IsNullOrEmpty(cents))
            {
                error = "amount is empty";
                return false;
            }

            long total;

            // The value is trimmed, so " 1050" parses. Decimal input such as "10.50" fails here.
            if (!long.TryParse(cents.Trim(), out total))
            {
                error = "amount must be a whole number of cents, got '" + cents + "'";
                return false;
            }

            // Zero is accepted and becomes "0.00".
            if (total < 0)
            {
                error = "amount must not be negative, got '" + cents + "'";
                return false;
            }

            // Decimal division is exact: "1050" gives "10.50" and "5" gives "0.05". The invariant
            // culture keeps a point even where the local separator is a comma.
            amount = string.Format(CultureInfo.InvariantCulture, "{0:0.00}", total / 100m);
            return true;
        }

        //////////////////////////////////////////////////////////////////
        // Two-digit month, and a full year - expirationYear is sent as
        // four digits.
        //////////////////////////////////////////////////////////////////
        public static bool TryParseExpiry(string expiry, out string month, out string year, out string error)
        {
            month = null;
            year = null;
            error = null;

            if (string.IsNullOrEmpty(expiry))
            {
                error = "expiry is empty";
                return false;
            }

            // Accepts a one- or two-digit month and a two- or four-digit year, with optional
            // spaces around the slash, e.g. "3/27" or "03 / 2027".
            Match m = Regex.Match(expiry.Trim(), @"^(\d{1,2})\s*/\s*(\d{2}|\d{4})$");

            if (!m.Success)
            {
                error = "expiry must be in MM/YY format, got '" + expiry + "'";
                return false;
            }

            int mon;

            // Rejects month 0 and months 13 to 99.
            if (!int.TryParse(m.Groups[1].Value, out mon) || mon < 1 || mon > 12)
            {
                error = "expiry month must be 01-12, got '" + expiry + "'";
                return false;
            }

            string y = m.Groups[2].Value;

            month = mon.ToString("00");
            // A two-digit year is taken as 20xx, so "3/27" gives month "03" and year "2027".
            year = (y.Length == 2) ? "20" + y : y;
            return true;
        }
    }
}
