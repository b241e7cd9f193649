using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Quabetix.Comdex.Query
{
    /// <summary>
    /// One step taken with the device or its files. Run does its work at once, on the caller's
    /// thread, and calls completed when done; Log holds what it did and what the tool printed.
    /// </summary>
    public abstract class DeviceQuery
    {
        /// <summary>
        /// pscli's arguments that reach the device over USB without switching it to boot mode.
        /// </summary>
        protected const string UsbTransport = "-NOBOOTMODE -TRANS \"CSRTRANS=USB\"";

        private readonly List<string> log = new List<string>();

        public List<string> Log
        {
            get { return log; }
        }

        public abstract void Run(Action completed);

        /// <summary>
        /// Runs the tool to its end and logs its output; an exit code other than 0 is logged, not thrown.
        /// </summary>
        protected void RunProgram(string program, string arguments)
        {
            log.Add("Running " + program + " " + arguments);

            ProcessStartInfo startInformation = new ProcessStartInfo(program, arguments);
            startInformation.RedirectStandardOutput = true;
            startInformation.RedirectStandardError = true;
            startInformation.UseShellExecute = false;
            startInformation.CreateNoWindow = true;

            using (Process process = Process.Start(startInformation))
            {
                // Both streams are read at once, so that neither fills up while the other is read.
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                log.AddRange(output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                log.AddRange(error.Result.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));

                if (process.ExitCode != 0)
                    log.Add(Path.GetFileName(program) + " exited with code " + process.ExitCode);
            }
        }

        protected void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                log.Add("Deleted " + path);
            }
        }

        protected static void Complete(Action completed)
        {
            if (completed != null)
                completed();
        }
    }
}
