using System.IO;
using System.Collections.Specialized;
using System.Diagnostics;
using Quabetix.Comdex.Helpers;
using log4net;
using Quabetix.Comdex.Query;
using System;
using Quabetix.Comdex.OS;
using System.Threading;
using System.Collections.Generic;

namespace Quabetix.Comdex.Device
{
    public class ComDexUpgrader : IDisposable
    {
        #region Fields

        // Program information
        static string PROGRAM_PSCLI_PATH;
        static string PROGRAM_DFU_WIZARD_PATH;

        // Arguments
        static string FIRMWARE_FILE_PATH;
        static string FIRMWARE_SERIALNUMBER_PATH;
        static string FIRMWARE_SERIALNUMBER_RESULT_PATH;
        static string FIRMWARE_CONFIG_PATH;
        static string FIRMWARE_FILE_PARAMS;
        static string FIRMWARE_SERIALNUMBER_PARAMS;
        static string FIRMWARE_SERIALNUMBER_TYPE_PARAMS;
        static string FIRMWARE_CONFIG_PARAMS;

        // State
        private IUpgradeRequester requester = null;
        private Process currentProcess;
        private Action completed;
        private Action failed;
        private StringCollection outputValues;
        private List<string> deviceInformationLog;
        #endregion

        #region Properties
        public List<string> DeviceInfoLog
        {
            get { return deviceInformationLog; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// These fields are static, so each new instance reassigns them for every instance.
        /// </summary>
        public ComDexUpgrader()
        {
            // Collect paths
            PROGRAM_PSCLI_PATH = Path.Combine(PathHelper.GetLocalBasePath(), "Data", "DFU", "pscli.exe");
            PROGRAM_DFU_WIZARD_PATH = Path.Combine(PathHelper.GetLocalBasePath(), "Data", "DFU", "DFUWizard.exe");
            FIRMWARE_FILE_PATH = Path.Combine(PathHelper.GetFirmwareFolder(), "new_york.dfu");
            FIRMWARE_CONFIG_PATH = Path.Combine(PathHelper.GetFirmwareFolder(), "new_york.psr");
            FIRMWARE_SERIALNUMBER_PATH = Path.Combine(PathHelper.GetFirmwareFolder(), "serialnumber.psq");
            FIRMWARE_SERIALNUMBER_RESULT_PATH = Path.Combine(PathHelper.GetLogsFolder(), "sn.psr");

            // Initialize arguments
            FIRMWARE_FILE_PARAMS = "/download \"" + FIRMWARE_FILE_PATH + "\" /usb /auto /exit";
            // Paths are wrapped in quotes because they may contain spaces.
            FIRMWARE_SERIALNUMBER_PARAMS = "-NOBOOTMODE -TRANS \"CSRTRANS=USB\" query \"" + FIRMWARE_SERIALNUMBER_RESULT_PATH + "\" \"" + FIRMWARE_SERIALNUMBER_PATH + "\"";
            FIRMWARE_CONFIG_PARAMS = "-NOBOOTMODE -TRANS \"CSRTRANS=USB\" merge \"" + FIRMWARE_CONFIG_PATH + "\"";
            FIRMWARE_SERIALNUMBER_TYPE_PARAMS = "/C type \"" + FIRMWARE_SERIALNUMBER_RESULT_PATH + "\"";

            // Initialize empty values
            outputValues = new StringCollection();
        }

        public ComDexUpgrader(IUpgradeRequester requester)
            : this()
        {
            this.requester = requester;
        }

        ~ComDexUpgrader()
        {
            Dispose(false);
        }
        #endregion

        #region Public methods
        public void GetDeviceInformation(Action<DeviceUpgradeInformation> completed)
        {
            // A new list is made on every call. DeviceInfoLog is null before the first call and
            // refers to the latest call's list afterwards.
            deviceInformationLog = new List<string>();
            DeleteDeviceInformationQuery deleteExistingSerialnumber = new DeleteDeviceInformationQuery(FIRMWARE_SERIALNUMBER_RESULT_PATH);

            // The steps run strictly in order, each started from the previous one's completion.
            // The old result file is deleted before pscli writes a new one and before it is read
            // back.
            deleteExistingSerialnumber.Run(() =>
            {
                deviceInformationLog.AddRange(deleteExistingSerialnumber.Log);
                WriteDeviceInformationQuery writeSerialnumber = new WriteDeviceInformationQuery(PROGRAM_PSCLI_PATH, FIRMWARE_SERIALNUMBER_PATH, FIRMWARE_SERIALNUMBER_RESULT_PATH);

                writeSerialnumber.Run(() =>
                {
                    deviceInformationLog.AddRange(writeSerialnumber.Log);
                    AcquireDeviceInformationQuery aquireSerialnumber = new AcquireDeviceInformationQuery(FIRMWARE_SERIALNUMBER_RESULT_PATH);

                    aquireSerialnumber.Run(() =>
                    {
                        deviceInformationLog.AddRange(aquireSerialnumber.Log);

                        // completed receives the combined log of all three steps, in step order.
                        if (completed != null)
                            completed(DeviceUpgradeInformation.FromDump(deviceInformationLog));
                    });
                });
            });
        }


        public void Upgrade(Action completed, Action failed)
        {
            // Store the references to be used later
            this.completed = completed;
            this.failed = failed;

            // Initiate and start the process
            currentProcess = InitiateProcess(PROGRAM_PSCLI_PATH, FIRMWARE_CONFIG_PARAMS, true);
            // Exited is subscribed before Start so an early exit is not missed. It relies on
            // EnableRaisingEvents, which InitiateProcess sets.
            currentProcess.Exited += new EventHandler(ProcessConfigRequest_Exited);
            currentProcess.Start();
            // Asynchronous reads can only begin after Start.
            currentProcess.BeginOutputReadLine();
            currentProcess.BeginErrorReadLine();
            currentProcess.WaitForExit();
        }

        private void ProcessConfigRequest_Exited(object sender, EventArgs e)
        {
            // Terminate sets currentProcess to null, and in that case the upgrade goes no further.
            if (currentProcess == null)
                return;

            // Dispose of existing process
            int exitCode = currentProcess.ExitCode;
            currentProcess.Exited -= new EventHandler(ProcessConfigRequest_Exited);
            currentProcess.Close();

            // A failed merge goes no further
            if (exitCode != 0)
            {
                UpgradeFailed("pscli.exe exited with code " + exitCode);
                return;
            }

            // Initiate the process
            currentProcess = InitiateProcess(PROGRAM_DFU_WIZARD_PATH, FIRMWARE_FILE_PARAMS, true);
            currentProcess.Exited += new EventHandler(ProcessUpgradeRequest_Exited);

            // Start the process 
            currentProcess.Start();


            // Kickstart the background tracker to remove the window 
            ThreadPool.QueueUserWorkItem((o) =>
            {
                // See if we have the window yet
                Thread.Sleep(1000);
                bool found = false;
                while (!found)
                {
                    // Look up the window
                    IntPtr handle = WindowManager.FindWindow(null, "BlueCore Device Firmware Upgrade Wizard");
                    if (handle != IntPtr.Zero)
                    {
                        // Hide it instantly
                        WindowManager.ShowWindow(handle, 0);

                        // Exit
                        found = true;
                    }

                    // Throttle
                    Thread.Sleep(2);
                }
            });

            // Hook the output handlers
            currentProcess.BeginOutputReadLine();
            currentProcess.BeginErrorReadLine();

            // Wait for the process to exit too
            currentProcess.WaitForExit();
        }

        private void ProcessUpgradeRequest_Exited(object sender, EventArgs e)
        {
            // Terminate sets currentProcess to null, and in that case no completion is reported.
            if (currentProcess != null)
            {
                // Dispose of existing process
                int exitCode = currentProcess.ExitCode;
                currentProcess.Exited -= new EventHandler(ProcessUpgradeRequest_Exited);
                currentProcess.Close();

                // Complete upgrade, unless the wizard failed
                if (exitCode != 0)
                    UpgradeFailed("DFUWizard.exe exited with code " + exitCode);
                else
                    UpgradeCompleted();
            }
        }

        private void UpgradeCompleted()
        {
            // Dump the log
            DumpLog();

            // Invoke success
            if (completed != null)
                completed();
        }

        private void UpgradeFailed(string message)
        {
            // Dump the log
            DumpLog();

            // Log the message
            this.requester.LogProgramActivity(message);

            // Invoke failure
            if (failed != null)
                failed();
        }

        /// <summary>
        /// outputValues is shared with the output handlers, which run on other threads, hence the
        /// lock. It is never cleared, so it holds both tools' output and that of earlier runs.
        /// </summary>
        private void DumpLog()
        {
            // Lock
            lock (outputValues)
            {
                // Check for content
                if (outputValues != null && outputValues.Count > 0)
                {
                    // Proceed to dump all content to the program log
                    foreach (string value in outputValues)
                    {
                        // requester must have been supplied through the constructor, because it is
                        // dereferenced here without a check.
                        this.requester.LogDeviceActivity(value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a process that has not been started. Callers hook Exited and then call Start
        /// themselves.
        /// </summary>
        private Process InitiateProcess(string program, string arguments, bool hookListeners = true)
        {
            // Create start information
            ProcessStartInfo startInformation = new ProcessStartInfo(program, arguments);

            // Ensure we capture STDOUT and STDINERR as IO on the local machine
            startInformation.RedirectStandardOutput = true;
            startInformation.RedirectStandardError = true;
            startInformation.RedirectStandardInput = true;
            // Redirecting the streams requires UseShellExecute to be false.
            startInformation.UseShellExecute = false;
            startInformation.CreateNoWindow = true;
            startInformation.WindowStyle = ProcessWindowStyle.Hidden;

            // Create the process
            Process process = new Process();

            // Raise events
            process.EnableRaisingEvents = true;

            if (hookListeners)
            {
                // Dump to log
                process.OutputDataReceived += new DataReceivedEventHandler((s, e) =>
                {
                    // Lock and add data
                    lock (outputValues)
                    {
                        // e.Data is null when a stream closes, so null entries reach the log.
                        outputValues.Add(e.Data);
                    }
                });
                process.ErrorDataReceived += new DataReceivedEventHandler((s, e) =>
                {
                    // Lock and add data
                    lock (outputValues)
                    {
                        outputValues.Add(e.Data);
                    }
                });
            }

            // Assign the start information
            process.StartInfo = startInformation;

            return process;
        }

        /// <summary>
        /// Kill throws if the process has already exited or never started. Any exception is
        /// swallowed.
        /// </summary>
        public void Terminate()
        {
            // Exceptions can be ignored
            try
            {
                if (currentProcess != null)
                {
                    // Forget it first, so the Exited handler that the kill raises sees it terminated
                    Process process = currentProcess;
                    currentProcess = null;

                    // Kill the process
                    process.Kill();

                    // Dispose of it
                    process.Dispose();
                }
            }
            catch { }
        }
        #endregion

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Disposes
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && currentProcess != null)
            {
                // Dispose of current process
                currentProcess.Dispose();
                currentProcess = null;
            }
        }
        #endregion
    }
}
