using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Library
{
    //////////////////////////////////////////////////////////////////////
    // The module's log and its command line.
    //
    // Log lines are appended to <path><logFile>, run after run, each one
    // starting with a time stamp in DateFormat.
    //////////////////////////////////////////////////////////////////////
    public class G
    {
        private readonly string _logPath;

        public string DateFormat { get; set; }

        public G(string module, string logFile, string path)
        {
            // The folder ends in a backslash, as on Windows. Elsewhere the backslashes become the
            // local separator, so a missing folder is made under its own name.
            string folder = path.Replace('\\', Path.DirectorySeparatorChar);

            //
            // A missing folder is made, as for the output file.
            //
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            _logPath = folder + logFile;
        }

        /// <summary>
        /// errorLevel -1 sends the console line to standard error. noTimeStamp 1 writes the text
        /// to the log alone, with no time stamp.
        /// </summary>
        public void WriteLog(string text, int errorLevel = 0, int noTimeStamp = 0)
        {
            using (StreamWriter sw = new StreamWriter(_logPath, true))
            {
                sw.WriteLine(noTimeStamp == 1 ? text : DateTime.Now.ToString(DateFormat) + " " + text);
            }

            if (noTimeStamp == 1)
            {
                return;
            }

            if (errorLevel == -1)
            {
                Console.Error.WriteLine(text);
            }
            else
            {
                Console.WriteLine(text);
            }
        }

        //////////////////////////////////////////////////////////////////
        // name=value arguments against the rows { name, "m" or "o",
        // default, description }. A name given twice throws, and a
        // missing mandatory parameter is reported in the entry "error".
        //////////////////////////////////////////////////////////////////
        public static Dictionary<string, string> getParameters(string[] args, string[,] parameters)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (string arg in args)
            {
                int equals = string.IsNullOrEmpty(arg) ? -1 : arg.IndexOf('=');

                // An argument with no '=' is skipped here; the caller warns on it.
                if (equals < 0)
                {
                    continue;
                }

                string name = arg.Substring(0, equals).TrimStart('-').ToLower();

                if (result.ContainsKey(name))
                {
                    throw new ArgumentException("parameter '" + name + "' was given more than once");
                }

                result[name] = arg.Substring(equals + 1).Trim();
            }

            List<string> missing = new List<string>();

            for (int i = 0; i < parameters.GetLength(0); i++)
            {
                string name = parameters[i, 0];

                if (result.ContainsKey(name))
                {
                    continue;
                }

                if (parameters[i, 1] == "m")
                {
                    missing.Add(name + " (" + parameters[i, 3] + ")");
                }
                else
                {
                    result[name] = parameters[i, 2];
                }
            }

            if (missing.Count > 0)
            {
                result["error"] = "Missing mandatory parameter: " + string.Join(", ", missing);
            }

            return result;
        }

        public static string getAssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
