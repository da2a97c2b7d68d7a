using System.Collections.Generic;

namespace satin_nab
{
    //////////////////////////////////////////////////////////////////////
    // Card and credential masking for log and output. The full PAN and the
    // shared secret must never reach the log, the output file or the console.
    //////////////////////////////////////////////////////////////////////
    static class Mask
    {
        /// <summary>First four and last four digits visible, the middle
        /// replaced with the same number of x's so its size is still visible.</summary>
        public static string Pan(string pan)
        {
            // Null and empty both give "".
            if (string.IsNullOrEmpty(pan))
            {
                return "";
            }

            string p = pan.Trim();

            // Below 10 characters, showing the first and last four would hide at most one digit,
            // so every character becomes x.
            if (p.Length < 10)
            {
                return new string('x', p.Length);
            }

            string first = p.Substring(0, 4);
            string last = p.Substring(p.Length - 4, 4);
            // For example, "1234567890123456" becomes "1234xxxxxxxx3456".
            string middle = new string('x', p.Length - 8);

            return first + middle + last;
        }

        public static string Cvv(string cvv)
        {
            return string.IsNullOrEmpty(cvv) ? "" : "***";
        }

        public static string Secret(string secret)
        {
            return string.IsNullOrEmpty(secret) ? "" : "*****";
        }

        public static string Parameter(string name, string value)
        {
            if (name == null)
            {
                return value;
            }

            // The name match ignores case. "password" and "secret" both get the fixed mask.
            switch (name.ToLower())
            {
                case "card": return Pan(value);
                case "cvv": return Cvv(value);
                case "password":
                case "secret": return Secret(value);
                default: return value;
            }
        }

        /// <summary>Replace any occurrence of the sensitive values in a block of
        /// text - an exception message can easily contain the request URL.</summary>
        public static string Scrub(string text, string pan, string cvv, string secret)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            List<KeyValuePair<string, string>> scrub = new List<KeyValuePair<string, string>>();

            // Only exact, case-sensitive matches of the raw values are replaced. The PAN becomes
            // its masked form, which still shows the first and last four digits.
            if (!string.IsNullOrEmpty(pan)) scrub.Add(new KeyValuePair<string, string>(pan, Pan(pan)));
            if (!string.IsNullOrEmpty(secret)) scrub.Add(new KeyValuePair<string, string>(secret, "*****"));
            if (!string.IsNullOrEmpty(cvv)) scrub.Add(new KeyValuePair<string, string>(cvv, "***"));

            //
            // Longest values first, so a short one cannot break up a longer one.
            //
            scrub.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));

            string result = text;

            // Longest first matters because a CVV whose digits also appear inside the PAN would
            // otherwise be replaced first and leave the PAN unmatched.
            foreach (KeyValuePair<string, string> pair in scrub)
            {
                result = result.Replace(pair.Key, pair.Value);
            }

            return result;
        }
    }
}
