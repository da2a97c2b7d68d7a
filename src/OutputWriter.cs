using System;
using System.IO;

namespace satin_nab
{
    //////////////////////////////////////////////////////////////////////
    // The Satin output file.
    //
    // Satin waits for this file, so a failure has to be written here or the
    // POS just waits. Every failure path, including an unhandled exception,
    // lands here with a numeric ErrorID.
    //////////////////////////////////////////////////////////////////////
    static class OutputWriter
    {
        //
        // Satin's ErrorID vocabulary. 0 means the module worked.
        //
        public const int ErrMissingParameter = 3;
        public const int ErrRequestStream = 4;
        public const int ErrNoResponse = 5;
        public const int ErrUnparseableBody = 7;
        public const int ErrNoStatus = 8;
        public const int ErrUndecipherable = 9;
        public const int ErrAuthFailed = 10;
        public const int ErrTimeoutSafe = 11;
        public const int ErrTimeoutUnknown = 12;
        public const int ErrInvalidParameter = 13;
        public const int ErrNotImplemented = 14;
        public const int ErrRejectedByBank = 15;
        public const int ErrUnexpectedStatus = 16;

        public const string ErrorPrefix = "##### ERROR: ";

        //
        // Held here so the error paths can reach the output file even before
        // (or without) the library being constructed.
        //
        private static string _outputPath = "nab-response.txt";

        /// <summary>
        /// Null or empty is ignored, so a missing pre-scan value keeps the default file name.
        /// </summary>
        public static void SetPath(string outputPath)
        {
            if (!string.IsNullOrEmpty(outputPath))
            {
                _outputPath = outputPath;
            }
        }

        public static string Path
        {
            get { return _outputPath; }
        }

        /// <summary>
        /// Write the outcome:
        ///   ErrorID=&lt;n&gt; - 0 when the module worked, whatever the bank said.
        ///   Message=&lt;text&gt;
        ///   approved=yes|no  - only "yes" lets a sale proceed.
        ///   responseText=&lt;NAB status and reason, for the sales audit&gt;
        ///   txnID=&lt;NAB id, or 0 &gt;
        /// </summary>
        public static void WriteResult(int errorId, string message, bool approved, string responseText, string txnId)
        {
            // The file is opened with append false, so each run replaces the previous file and the
            // till never reads an earlier result.
            using (StreamWriter sw = Open())
            {
                sw.WriteLine("ErrorID=" + errorId);
                sw.WriteLine("Message=" + Clean(message));
                sw.WriteLine("approved=" + (approved ? "yes" : "no"));
                sw.WriteLine("responseText=" + Clean(responseText));

                //
                // A missing id is written as 0.
                //
                sw.WriteLine("txnID=" + (string.IsNullOrEmpty(txnId) ? "0" : Clean(txnId)));
            }
        }

        /// <summary>Report an error that happened too early for WriteResult -
        /// before the library or the request is built. Exits the process once
        /// the file is written.</summary>
        public static void ReportError(int id, string message)
        {
            // Only ErrorID and Message are written. With no approved line, the till cannot read
            // this as an approval.
            try
            {
                using (StreamWriter sw = Open())
                {
                    sw.WriteLine("ErrorID=" + id);
                    sw.WriteLine("Message=" + Clean(message));
                }
            }
            catch
            {
                //
                // Nothing more can be done.
                //
            }

            // The process exits with -1 whether or not the write succeeded.
            Environment.Exit(-1);
        }

        private static StreamWriter Open()
        {
            //
            // Satin sits waiting on this file. Make the directory if it is
            // missing, so an ErrorID lands where Satin is looking.
            //
            try
            {
                // A relative path is resolved against the current directory.
                string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_outputPath));

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch
            {
                //
                // Fall through - the StreamWriter below will still throw if the
                // path itself is unusable, at which point there is nothing
                // more this module can do.
                //
            }

            // This throws if the file cannot be created. ReportError swallows that, while
            // WriteResult lets it propagate.
            return new StreamWriter(_outputPath, false);
        }

        /// <summary>Message and response fields are single-line - collapse any
        /// newlines a gateway message may contain.</summary>
        private static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }

            // "a\r\nb" becomes "a  b", and leading and trailing spaces are trimmed.
            return value.Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
