using System.Collections.Generic;

namespace UnityBuilder
{
    /// <summary>
    /// Drives the Unity Hub from the command line to locate installed editors.
    /// </summary>
    public class UnityHubWrapper : CommandLineWrapper
    {
        #region Constants

        const string c_defaultAppName = "Unity Hub";

        /// <summary>
        /// Arguments for the Hub's headless listing of installed editors.
        /// </summary>
        static readonly string[] c_listInstalledEditorsArgs = { "--", "--headless", "editors", "-i" };

        /// <summary>
        /// Separates version and path in a listed editor, e.g.
        /// "2021.3.1f1 , installed at C:\Program Files\Unity\Hub\Editor\2021.3.1f1\Editor\Unity.exe".
        /// </summary>
        const string c_installedAt = ", installed at ";

        #endregion

        public UnityHubWrapper(string hubPath) : base(hubPath, c_defaultAppName)
        {
        }

        #region Methods

        /// <summary>
        /// Asks the Hub for its installed editors and gives the path of the one with the given version.
        /// </summary>
        public bool IsVersionInstalled(string version, out string? path)
        {
            // Collect the listing instead of logging it
            var editors = new List<string>();
            var process = GetUnstartedProcess(c_listInstalledEditorsArgs, logOutput: false);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) editors.Add(e.Data); };
            Helpers.StartAndWaitForProcess(process);

            foreach (var editor in editors)
            {
                var parts = editor.Split(c_installedAt, 2);
                if (parts.Length == 2 && parts[0].Trim() == version)
                {
                    path = parts[1].Trim();
                    return true;
                }
            }

            path = null;
            return false;
        }

        #endregion
    }
}
