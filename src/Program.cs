/*
 * Entry point. It reads the command-line parameters against the parameters table, validates them
 * into a PaymentRequest, runs NabClient and writes the result through OutputWriter. The output
 * path is first set from a raw pre-scan of args, so even a failure while parsing parameters lands
 * in the file the caller reads. Early failures go through Fail, which logs the error and ends the
 * process via OutputWriter.ReportError; otherwise the exit code follows response.Approved.
 * _parameterValues is filled once in Main and then read by WriteHeader, BuildRequest and the
 * exception handler, so those must all run after parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Library;

namespace satin_nab
{
    class Program
    {
        //////////////////////////////////////////////////////////////////////
        // satin-nab, the NAB direct API payment module for Satin.
        //
        // This exits 0 when the payment is approved, 1 when it is not
        // approved, ie it is declined, and -1 when there was an error.
        //////////////////////////////////////////////////////////////////////

        static string[,] parameters = new string[,] {
            // Satin protocol.
            { "path", "o", @".\", "Satin file storage root" },
            { "output", "o", "nab-response.txt", "output filename" },

            // The transaction.
            { "ref", "m", "", "Satin transaction reference" },
            { "merchant", "m", "", "NAB merchant ID" },
            { "keyid", "m", "", "NAB key ID" },
            { "password", "m", "", "NAB shared secret" },
            { "card", "m", "", "card number" },
            { "expiry", "m", "", "MM/YY" },
            { "cvv", "m", "", "card validation value, may be empty" },
            { "amount", "m", "0", "amount in cents" },

            // normal = production gateway, test = NAB sandbox, simulate = no contact.
            { "mode", "o", "normal", "normal / test / simulate" },

            // Information only.
            { "process", "o", "", "calling Satin process ID" }
        };

        /// <summary>
        /// Null until Main parses the command line. Entries are read by parameter name, for example
        /// "card" or "mode", and an "error" entry is also checked.
        /// </summary>
        private static Dictionary<string, string> _parameterValues = null;

        /// <summary>
        /// ReportError writes the ID and message to the output file and then exits the process with
        /// code -1, so Fail never returns to its caller.
        /// </summary>
        private static void Fail(G g, int errorId, string message, int errorLevel = 0)
        {
            g.WriteLog(OutputWriter.ErrorPrefix + message, errorLevel);
            OutputWriter.ReportError(errorId, message);
        }

        private static int Main(string[] args)
        {
            //
            // Pre-scan for output and path. A failure before start up must still
            // land in a file Satin can read.
            //
            OutputWriter.SetPath(PreScan(args, "output"));

            // A missing or empty path falls back to the current directory. A trailing backslash is
            // then added, so the value handed to G always ends in one.
            string path = PreScan(args, "path");
            if (string.IsNullOrEmpty(path))
            {
                path = @".\";
            }

            if (!path.EndsWith(@"\"))
            {
                path = path + @"\";
            }

            G g = new G("nab", "nab.txt", path);

            //
            // Year-first date and time format in the log.
            //
            g.DateFormat = "yyyy-MM-dd HH:mm:ss";

            try
            {
                // Any exception from parsing is reported as ErrInvalidParameter, and the output
                // file path is already set from the pre-scan.
                _parameterValues = G.getParameters(args, parameters);
            }
            catch (Exception ex)
            {
                string message = "Could not read command line parameters: "
                    + ex.Message
                    + ". Check for a duplicated parameter.";
                Fail(g, OutputWriter.ErrInvalidParameter, message);
                return -1;
            }

            //
            // output was only pre-scanned from args. Now read it from the
            // parsed parameters, so the file name is read either way.
            //
            if (_parameterValues.ContainsKey("output"))
            {
                // The parsed value replaces the pre-scanned one. SetPath ignores an empty value
                // and keeps the earlier path.
                OutputWriter.SetPath(_parameterValues["output"]);
            }

            WarnOnSplitArguments(g, args);

            // Trimmed and lower-cased, so " Test " becomes "test". A missing mode means normal.
            string mode = _parameterValues.ContainsKey("mode") ? _parameterValues["mode"].Trim().ToLower() : "normal";

            //
            // The parameter dump, the build line and the masked command line
            // go to the log only in test and simulate modes.
            //
            if (mode == "test" || mode == "simulate")
            {
                // Runs before the "error" check, so a run that fails that check in these modes
                // still logs its masked parameters.
                WriteHeader(g, mode);
            }

            if (_parameterValues.ContainsKey("error"))
            {
                // The text of the "error" entry becomes the message, with ErrMissingParameter.
                Fail(g, OutputWriter.ErrMissingParameter, _parameterValues["error"]);
                return 0;
            }

            if (mode != "normal" && mode != "test" && mode != "simulate")
            {
                // The message quotes the raw value as given, not the trimmed, lower-cased one.
                string message = "mode must be normal, test or simulate, got '" + _parameterValues["mode"] + "'";
                Fail(g, OutputWriter.ErrInvalidParameter, message);
                return 0;
            }

            //
            // Build and validate the request.
            //
            PaymentRequest request = BuildRequest(g, mode);

            //
            // Send it.
            //
            PaymentResponse response;

            try
            {
                // Any exception NabClient does not turn into a PaymentResponse is caught below.
                NabClient client = new NabClient(g, mode == "test" || mode == "simulate");
                response = client.Process(request);
            }
            catch (Exception ex)
            {
                // Scrubbed with the raw parameter values, because the exception text may contain
                // them.
                string message = Mask.Scrub(ex.Message,
                    _parameterValues["card"], _parameterValues["cvv"], _parameterValues["password"]);
                Fail(g, OutputWriter.ErrUndecipherable, "Unhandled error: " + message, -1);
                return -1;
            }

            // Only this path writes the full result, including approved, responseText and txnID.
            OutputWriter.WriteResult(
                response.ErrorId,
                response.Message,
                response.Approved,
                response.ResponseText,
                response.TxnId);

            g.WriteLog("Result written to " + OutputWriter.Path
                + "  approved=" + (response.Approved ? "yes" : "no")
                + "  txnID=" + response.TxnId
                + "  ErrorID=" + response.ErrorId
                + (response.Simulated ? "   *** SIMULATED ***" : ""));

            return response.Approved ? 0 : 1;
        }

        /// <summary>
        /// Case-insensitive on the name and tolerant of leading dashes; if several arguments match,
        /// the last one wins, and null means none matched. For example, "--Output= r.txt" gives
        /// "r.txt", and the value keeps its own case.
        /// </summary>
        private static string PreScan(string[] args, string name)
        {
            string result = null;

            if (args == null)
            {
                return null;
            }

            string prefix = name + "=";

            foreach (string arg in args)
            {
                if (arg == null) continue;

                if (arg.TrimStart('-').ToLower().StartsWith(prefix))
                {
                    result = arg.TrimStart('-').Substring(prefix.Length).Trim();
                }
            }

            return result;
        }

        private static void WarnOnSplitArguments(G g, string[] args)
        {
            if (args == null)
            {
                return;
            }

            //
            // An argument with no '=' is usually a fragment of an unquoted
            // value that contains a space, so make it visible in the log.
            //
            foreach (string arg in args)
            {
                if (string.IsNullOrEmpty(arg)) continue;

                // Each argument without '=' is logged as a warning at level -1; the arguments
                // themselves are left unchanged.
                if (arg.IndexOf('=') < 0)
                {
                    g.WriteLog("WARNING: argument '" + arg
                        + "' has no '=' and was ignored."
                        + " This usually means a parameter value contains a space and was not quoted - the path may be truncated.", -1);
                }
            }
        }

        private static void WriteHeader(G g, string mode)
        {
            // Missing keys fall back to empty strings, which Mask.Scrub skips.
            string card = _parameterValues.ContainsKey("card") ? _parameterValues["card"] : "";
            string cvv = _parameterValues.ContainsKey("cvv") ? _parameterValues["cvv"] : "";
            string password = _parameterValues.ContainsKey("password") ? _parameterValues["password"] : "";

            Console.WriteLine();
            g.WriteLog("", 0, 1);

            string banner = mode == "simulate"
                ? "   *** SIMULATE MODE - no contact with NAB ***"
                : mode == "test"
                    ? "   *** TEST MODE - NAB sandbox, no real money ***"
                    : "";
            g.WriteLog("v" + G.getAssemblyVersion() + " satin-nab.exe" + banner);

            // The whole command line contains the raw card number, CVV and secret, so those are
            // replaced before logging.
            g.WriteLog(Mask.Scrub(Environment.CommandLine, card, cvv, password));

            g.WriteLog("--- parameters received ---");
            foreach (KeyValuePair<string, string> entry in _parameterValues)
            {
                // Mask.Parameter masks by name (card, cvv, password, secret); every other value is
                // logged as given.
                g.WriteLog("   " + entry.Key + " = " + Mask.Parameter(entry.Key, entry.Value));
            }
            g.WriteLog("--- end parameters ---");
        }

        private static PaymentRequest BuildRequest(G g, string mode)
        {
            string amount, expiryMonth, expiryYear, message;

            // Fail ends the process on a bad amount or expiry, so the request is never built from
            // the null out values.
            if (!PaymentRequest.TryConvertAmount(_parameterValues["amount"], out amount, out message))
            {
                Fail(g, OutputWriter.ErrInvalidParameter, message);
            }

            if (!PaymentRequest.TryParseExpiry(_parameterValues["expiry"], out expiryMonth, out expiryYear, out message))
            {
                Fail(g, OutputWriter.ErrInvalidParameter, message);
            }

            if (mode == "test" || mode == "simulate")
            {
                // For example, amount=1050 logs "1050 cents converted to 10.50 AUD".
                g.WriteLog("amount " + _parameterValues["amount"] + " cents converted to " + amount + " AUD");
            }

            // Currency is always AUD. The CVV is passed through even when empty, and BuildBody
            // then leaves it out of the body.
            return new PaymentRequest()
            {
                Reference = _parameterValues["ref"],
                MerchantId = _parameterValues["merchant"],
                KeyId = _parameterValues["keyid"],
                Secret = _parameterValues["password"],
                CardNumber = _parameterValues["card"],
                ExpiryMonth = expiryMonth,
                ExpiryYear = expiryYear,
                Cvv = _parameterValues["cvv"],
                Amount = amount,
                Currency = "AUD",
                Mode = mode
            };
        }
    }
}
