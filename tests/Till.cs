using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace satin_nab.Tests
{
    //////////////////////////////////////////////////////////////////////
    // Runs the built satin-nab.exe the way Satin does: a process in a
    // folder of its own, read back through its exit code, output file and
    // log. A job's tests go through here because the error paths end the
    // process.
    //////////////////////////////////////////////////////////////////////
    class Till
    {
        public int ExitCode { get; private set; }
        public string Output { get; private set; }
        public string Log { get; private set; }

        public const string Card = "4111111111111111";
        public const string Cvv = "987";
        public const string Password = "c2VjcmV0LWtleQ==";

        /// <summary>
        /// A sale with every mandatory parameter, then the given ones; a given name replaces the
        /// sale's own, and "name=-" leaves it out. Output goes to sub/dir/r.txt, the log to log/.
        /// </summary>
        public static Till Sale(params string[] given)
        {
            return Sale(new string[0], given);
        }

        /// <summary>The same sale, started through a wrapper command such as stubs/with-gateway.</summary>
        public static Till Sale(string[] wrapper, params string[] given)
        {
            string[] sale = new string[]
            {
                "ref=R1", "merchant=m1", "keyid=k1", "password=" + Password, "card=" + Card,
                "expiry=3/29", "cvv=" + Cvv, "amount=1050", "output=sub/dir/r.txt"
            };
            string[] kept = sale.Where(s => !given.Any(g => g.Split('=')[0] == s.Split('=')[0])).ToArray();
            string[] args = kept.Concat(given.Where(g => !g.EndsWith("=-"))).ToArray();

            Till till = new Till();
            string folder = Path.Combine(Path.GetTempPath(), "satin-nab-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "satin-nab.exe");
            string[] all = wrapper.Concat(new string[] { "mono", exe, "path=" + Path.Combine(folder, "log") })
                .Concat(args).ToArray();

            ProcessStartInfo start = new ProcessStartInfo(all[0],
                string.Join(" ", all.Skip(1).Select(a => "\"" + a + "\"")));
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";

            using (Process process = Process.Start(start))
            {
                process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                till.ExitCode = process.ExitCode;
            }

            string output = Path.Combine(folder, "sub", "dir", "r.txt");
            string log = Path.Combine(folder, "log", "nab.txt");
            till.Output = File.Exists(output) ? File.ReadAllText(output) : "";
            till.Log = File.Exists(log) ? File.ReadAllText(log) : "";
            return till;
        }

        /// <summary>The value of a name=value line of the output file, or null.</summary>
        public string Field(string name)
        {
            string line = Output.Split('\n').FirstOrDefault(l => l.StartsWith(name + "="));
            return line == null ? null : line.Substring(name.Length + 1).TrimEnd('\r');
        }
    }
}
