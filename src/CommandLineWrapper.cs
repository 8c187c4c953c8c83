using System;
using System.Diagnostics;
using System.IO;

namespace UnityBuilder
{
    public abstract class CommandLineWrapper
    {
        /// <summary>
        /// The currently running process.
        /// </summary>
        protected Process? CurrentProcess { get; private set; }

        /// <summary>
        /// Information used to interact with the .NET process.
        /// Can be edited before executing the process.
        /// </summary>
        public ProcessStartInfo ProcessInfo { get; private set; } = new();

        /// <summary>
        /// Whether the executable was found.
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Accepts either the executable itself or its containing folder. If neither exists, only
        /// an error is logged and FileName stays unset, so construction still succeeds.
        /// </summary>
        protected CommandLineWrapper(string applicationPath, string defaultAppName)
        {
            // Prepare app name based on OS
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !defaultAppName.EndsWith(".exe"))
            {
                // Only Windows gets the ".exe" suffix, and only once; other platforms use the name
                // as given.
                defaultAppName += ".exe";
            }

            // Capture unity logs during shutdown
            AppDomain.CurrentDomain.ProcessExit += OnApplicationExit;

            // Set base install path
            applicationPath = Environment.ExpandEnvironmentVariables(applicationPath);

            // Capture output
            ProcessInfo.RedirectStandardError = true;
            // Both streams are redirected and read asynchronously in StartAndWaitForProcess,
            // which requires these flags; an unread stream fills up and blocks the child.
            ProcessInfo.RedirectStandardOutput = true;

            if (File.Exists(applicationPath))
            {
                ProcessInfo.FileName = applicationPath;
            }
            else if (Directory.Exists(applicationPath))
            {
                // Set to full path to Unity editor
                ProcessInfo.FileName = Path.Combine(applicationPath, defaultAppName);
            }
            else
            {
                Debug.LogError($"Failed to locate {defaultAppName} installation at path: {applicationPath}");
            }

            IsValid = File.Exists(ProcessInfo.FileName);
        }

        /// <summary>
        /// Called when the builder has exited.
        /// </summary>
        private void OnApplicationExit(object? sender, EventArgs e)
        {
            TryKillProcess();
        }

        /// <summary>
        /// Returns an unstarted process for the Hub
        /// Any logging is automatically attached
        /// </summary>
        protected virtual Process GetUnstartedProcess(string[] args, bool logOutput = true)
        {
            // Kill any existing processes
            TryKillProcess();

            var process = new Process();
            // Every process shares this one ProcessStartInfo, so setting Arguments below also
            // changes ProcessInfo for later calls.
            process.StartInfo = ProcessInfo;
            process.StartInfo.Arguments = Helpers.ToParameters(args);

            if (logOutput)
            {
                // Pipe logs directly through
                process.OutputDataReceived += Helpers.LogOutput;
            }

            // Tracked so TryKillProcess and the exit handler can reach the most recent process.
            CurrentProcess = process;
            return process;
        }

        /// <summary>
        /// Tries to kill the running Hub process.
        /// </summary>
        protected virtual void TryKillProcess()
        {
            if (CurrentProcess != null)
            {
                // Kill the child and its helpers if still running, then release the resources
                // this Process object holds.
                CurrentProcess.Kill(entireProcessTree: true);
                CurrentProcess.Close();
            }
        }
    }
}
