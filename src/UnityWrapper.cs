using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UnityBuilder
{
    /// <summary>
    /// Drives a Unity editor installation in batch mode.
    /// </summary>
    public class UnityWrapper : CommandLineWrapper
    {
        #region Constants

        const string c_defaultAppName = "Unity";
        const string c_xvfbAppName = "xvfb-run";

        /// <summary>
        /// Runs without a window, quits when done and pipes the editor log to stdout.
        /// </summary>
        static readonly string[] c_batchModeArgs = { "-batchmode", "-quit", "-logFile", "-" };

        #endregion

        #region Fields

        /// <summary>
        /// Arguments placed before the editor's own, used to start the editor through xvfb-run.
        /// </summary>
        readonly string[] m_launcherArgs = Array.Empty<string>();

        #endregion

        public UnityWrapper(string path, bool useXvfb = false) : base(path, c_defaultAppName)
        {
            if (useXvfb)
            {
                // Start the editor inside a virtual X server on a free display
                m_launcherArgs = new[] { "-a", ProcessInfo.FileName };
                ProcessInfo.FileName = c_xvfbAppName;
            }
        }

        #region Methods

        /// <summary>
        /// Activates the editor with a license file (.ulf).
        /// </summary>
        public bool ActivateLicense(string licenseFile)
        {
            Debug.Log($"Activating license: {licenseFile}");
            return RunBatchMode(Helpers.JoinParams("-manualLicenseFile", licenseFile));
        }

        /// <summary>
        /// Executes a static method of the project, optionally through an accelerator.
        /// Returns whether the editor succeeded.
        /// </summary>
        public bool ExecuteMethod(string projectPath, string method, string? acceleratorIP)
        {
            var args = Helpers.JoinParams("-projectPath", projectPath, "-executeMethod", method);

            if (!string.IsNullOrEmpty(acceleratorIP))
            {
                if (acceleratorIP == "localhost") acceleratorIP = Helpers.GetLocalIP()?.ToString();
                args = Helpers.JoinParams(args, "-EnableCacheServer", "-cacheServerEndpoint", acceleratorIP!);
            }

            return RunBatchMode(args);
        }

        /// <summary>
        /// Has the editor write a license request (.alf) into the current folder and returns its full path.
        /// </summary>
        public string GenerateLicenseFile()
        {
            RunBatchMode(Helpers.JoinParams("-createManualActivationFile"));
            return Path.GetFullPath($"{Helpers.c_licensePrefix}{Helpers.GetUnityVersionFromAlfDir()}.alf");
        }

        /// <summary>
        /// Runs the editor in batch mode with the given arguments, logging its output.
        /// A build may take far longer than the default wait, so the editor is not timed out.
        /// </summary>
        private bool RunBatchMode(string[] args)
        {
            Process process = GetUnstartedProcess(Helpers.JoinParams(Helpers.JoinParams(m_launcherArgs, c_batchModeArgs), args));
            Helpers.StartAndWaitForProcess(process, Timeout.Infinite);
            return process.ExitCode == 0;
        }

        #endregion
    }
}
