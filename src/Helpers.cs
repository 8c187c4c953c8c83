using System.Diagnostics;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using System.Net;
using System.Net.Sockets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityBuilder
{
    public static class Helpers
    {
        internal const string c_licensePrefix = "Unity_v";
        private const int c_defaultWaitTime = 60000; // 1 minute
        private const string c_projectSettingsFolder = "ProjectSettings";
        
        #region System

        /// <summary>
        /// Hooks logging to external processes
        /// Waits for process to exit before returning
        /// </summary>
        public static void StartAndWaitForProcess(Process process, int waitTime = c_defaultWaitTime)
        {
            // BeginOutputReadLine and BeginErrorReadLine must come after Start and need the
            // streams redirected, which the wrapper does.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Auto wait for process to exit, then for the last asynchronous output lines
            if (process.WaitForExit(waitTime)) process.WaitForExit();

            // Kill process if timeout is reached
            if (!process.HasExited)
            {
                // After the timeout (60000 ms, one minute, by default) the whole child tree is
                // killed, so helpers spawned by the editor do not linger.
                process.Kill(entireProcessTree: true);
            }
        }

        /// <summary>
        /// Converts list to single string
        /// </summary>
        public static string ToParameters(string[]? args)
        {
            // Joins with single spaces and adds no quoting, so an argument containing spaces
            // splits in two. ["-batchmode","-quit"] gives "-batchmode -quit". An empty array
            // throws InvalidOperationException.
            return args.Aggregate((s1, s2) => s1 + " " + s2);
        }

        /// <summary>
        /// Simple helper to just combine parameters
        /// </summary>
        public static string[] JoinParams(params string[] args)
        {
            return args;
        }

        /// <summary>
        /// Simple helper to just combine parameters
        /// </summary>
        public static string[] JoinParams(string[] arr, params string[] args)
        {
            // Keeps order: arr first, then args.
            return arr.Concat(args).ToArray();
        }

        /// <summary>
        /// Log process output directly to Debug.
        /// </summary>
        public static void LogOutput(object sender, DataReceivedEventArgs e)
        {
            // Pipe logs directly through
            Debug.Log(e.Data!);
        }

        #endregion

        #region File System

        /// <summary>
        /// Locates Unity version data from a project at the given path.
        /// </summary>
        public static string? GetUnityVersionFromProjectPath(string projectPath)
        {
            projectPath = Environment.ExpandEnvironmentVariables(projectPath);

            // Ensure project exists
            if (!Directory.Exists(projectPath))
            {
                Debug.LogError($"Failed to find Unity project at path: {projectPath}");
                return null;
            }

            // Ensure project contains ProjectSettings
            var inputFilePath = Path.Combine(projectPath, c_projectSettingsFolder, "ProjectVersion.txt");
            if (!File.Exists(inputFilePath))
            {
                Debug.LogError($"Failed to find ProjectVersion.txt at path: {projectPath}");
                return null;
            }

            // Read Unity version
            var inputText = File.ReadAllText(inputFilePath);
            DeserializerBuilder deserializerBuilder = new DeserializerBuilder();
            var deserializer = deserializerBuilder.Build();
            // Uses the default deserializer without IgnoreUnmatchedProperties, so a key in
            // ProjectVersion.txt that matches no property makes Deserialize throw.
            UnityProjectVersion data = deserializer.Deserialize<UnityProjectVersion>(inputText);

            return data.EditorVersion;
        }

        /// <summary>
        /// Returns the Unity version from the name of a generated license request file.
        /// Used during personal activation.
        /// </summary>
        public static string? GetUnityVersionFromAlfDir(string alfDir = ".")
        {
            // Only the first .alf match is used; GetFiles gives no ordering guarantee when there
            // are several.
            var alfFile = Directory.GetFiles(alfDir, "*.alf").FirstOrDefault();
            if (string.IsNullOrEmpty(alfFile))
            {
                Console.WriteLine($"No .alf file was generated.");
                return null;
            }

            var version = Path.GetFileNameWithoutExtension(alfFile);

            // Strips as many characters as the prefix has, without checking them.
            // "Unity_v2021.3.1f1" gives "2021.3.1f1". Names shorter than the prefix are returned
            // unchanged.
            if (version.Length >= c_licensePrefix.Length) version = version.Remove(0, c_licensePrefix.Length);

            return version;
        }

        /// <summary>
        /// Locates Unity project settings from a project at the given path.
        /// </summary>
        public static UnityProjectSettings? GetUnityProjectSettingsFromPath(string projectPath)
        {
            projectPath = Environment.ExpandEnvironmentVariables(projectPath);

            // Ensure project exists
            if (!Directory.Exists(projectPath))
            {
                Debug.LogError($"Failed to find Unity project at path: {projectPath}");
                return null;
            }

            // Ensure project contains ProjectSettings
            var inputFilePath = Path.Combine(projectPath, c_projectSettingsFolder, "ProjectSettings.asset");
            if (!File.Exists(inputFilePath))
            {
                Debug.LogError($"Failed to find ProjectSettings at path: {projectPath}");
                return null;
            }

            // Read version Project Settings
            var inputText = File.ReadAllText(inputFilePath);
            // Maps Unity's custom YAML tag on the asset document to UnityProjectSettings so the
            // tagged document can be read.
            DeserializerBuilder deserializerBuilder = new DeserializerBuilder()
                .WithTagMapping("tag:unity3d.com,2011:129", typeof(UnityProjectSettings));
            // ProjectSettings.asset has many more keys than are modelled here, so unmatched ones
            // are skipped instead of throwing.
            var deserializer = deserializerBuilder
                .IgnoreUnmatchedProperties()
                .Build();
            UnityProjectSettings data = deserializer.Deserialize<UnityProjectSettings>(inputText);

            return data;
        }

        /// <summary>
        /// Locates project version in .yaml files.
        /// </summary>
        public struct UnityProjectVersion
        {
            #region Properties

            [YamlMember(Alias = "m_EditorVersion")]
            public string EditorVersion { get; set; }

            [YamlMember(Alias = "m_EditorVersionWithRevision")]
            public string EditorVersionWithRevision { get; set; }

            #endregion
        }

        /// <summary>
        /// Locates player settings in .yaml files.
        /// </summary>
        public struct UnityPlayerSettings
        {
            #region Properties

            [YamlMember(Alias = "productName")]
            public string ProductName { get; set; }

            [YamlMember(Alias = "companyName")]
            public string CompanyName { get; set; }

            [YamlMember(Alias = "bundleVersion")]
            public string Version { get; set; }

            #endregion
        }

        /// <summary>
        /// Locates whole project settings in .yaml files.
        /// </summary>
        public class UnityProjectSettings
        {
            #region Properties

            [YamlMember(Alias = "PlayerSettings")]
            public UnityPlayerSettings PlayerSettings { get; set; }

            #endregion
        }

        #endregion

        #region Network

        /// <summary>
        /// Locates the local IP address of the machine.
        /// </summary>
        public static IPAddress? GetLocalIP()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            if (host.AddressList.Length == 0)
            {
                return null;
            }
            // Returns whichever address resolution lists first, which may be IPv4 or IPv6 or a
            // loopback address.
            return host.AddressList[0];
        }

        #endregion
    }
}
