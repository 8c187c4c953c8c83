using CommandLine;
using System;
using System.IO;

namespace UnityBuilder
{
    class Startup
    {
        const string c_cacheFolderName = ".librarycache";

        static int Main(string[] args)
        {
            // The mapped result is the process exit code; parse errors and help output return 1.
            return Parser.Default.ParseArguments<Options, CacheOptions, ActivateOptions, VersionOptions>(args)
                .MapResult(
                    (Options opts) => FromOptions(opts),
                    (CacheOptions opts) => FromCacheOptions(opts),
                    (ActivateOptions opts) => FromActivateOptions(opts),
                    (VersionOptions opts) => FromVersionOptions(opts),
                    errs => 1);
        }

        /// <summary>
        /// Uses Command Line options to build the unity project.
        /// </summary>
        public static int FromOptions(Options opts)
        {
            Debug.IsVerbose = opts.Verbose;

            // Locate Unity Project Version
            string? projectVersion = Helpers.GetUnityVersionFromProjectPath(opts.ProjectPath);
            if (string.IsNullOrEmpty(projectVersion)) return 1;

            // Locate Unity Installation
            string? unityPath = opts.InstallationPath;
            if (string.IsNullOrEmpty(unityPath))
            {
                // Locate version from hub if not specified
                UnityHubWrapper hub = new UnityHubWrapper(opts.UnityHubPath);
                if (!hub.IsValid) return 1;

                // On success, unityPath is set by the hub lookup.
                if (!hub.IsVersionInstalled(projectVersion, out unityPath))
                {
                    Debug.LogError($"Unity project version {projectVersion} is not installed.");
                    return 1;
                }

            }
            else 
            {
                // A given path is extended with "<version>/Editor" only if it is an existing
                // folder that does not already contain the version.
                unityPath = UpdateUnityInstallPath(unityPath, projectVersion);
            }

            // Get Unity instance based on path
            UnityWrapper unity = new UnityWrapper(unityPath, opts.UseXvfb);
            if (!unity.IsValid) return 1;

            // Apply license if given
            if (!string.IsNullOrEmpty(opts.LicenseFile))
            {
                unity.ActivateLicense(opts.LicenseFile);
            }

            // Execute Build
            if (!string.IsNullOrEmpty(opts.ExecuteMethod) && !unity.ExecuteMethod(opts.ProjectPath, opts.ExecuteMethod, opts.AcceleratorIP))
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Updates unity install path to include the project version
        /// and Editor folder.
        /// </summary>
        private static string UpdateUnityInstallPath(string installPath, string? projectVersion = null)
        {
            // Update the version if we have the value and it's not already there
            if (Directory.Exists(installPath) && !string.IsNullOrEmpty(projectVersion) && !installPath.Contains(projectVersion))
            {
                Debug.Log($"Adding {projectVersion}/Editor to the install path.");
                // "C:\Program Files\Unity\Hub\Editor" with "2021.3.1f1" becomes "C:\Program
                // Files\Unity\Hub\Editor\2021.3.1f1\Editor".
                installPath = Path.Combine(installPath, projectVersion, "Editor");
            }
            return installPath;
        }
        
        /// <summary>
        /// Generates a new license file if no license file is given and activates the instance using that file.
        /// </summary>
        public static int FromActivateOptions(ActivateOptions opts)
        {
            // Build a pseudo license file to be used during activation
            // This API will work irregardless of version
            UnityWrapper unity = new UnityWrapper(UpdateUnityInstallPath(opts.InstallationPath));

            // Generate a .alf file from current instance of the installed unity path.
            string licenseReq = unity.GenerateLicenseFile();

            // Get .ulf file from Unity Package Manager with pseudo license request
            string? license = LicenseGetter.GetPersonalLicense(licenseReq, opts.Username, opts.Password).Result;
            // The request file is removed whether or not a license came back.
            File.Delete(licenseReq);

            // Save .ulf file
            var filename = Path.GetFileNameWithoutExtension(licenseReq);
            // The .ulf is written next to the request with the same base name, e.g.
            // "Unity_v2021.3.1f1.ulf".
            licenseReq = Path.Combine(Path.GetDirectoryName(licenseReq), $"{filename}.ulf");
            File.WriteAllText(licenseReq, license);

            // Activate Unity installation with license file
            unity.ActivateLicense(licenseReq);
            File.Delete(licenseReq);

            return 0;
        }

        /// <summary>
        /// Moves library folder to and from a cache depending on current existance of a Library folder.
        /// </summary>
        public static int FromCacheOptions(CacheOptions opts)
        {
            opts.CacheLocation = Environment.ExpandEnvironmentVariables(opts.CacheLocation);
            opts.LibraryLocation = Environment.ExpandEnvironmentVariables(opts.LibraryLocation);

            // Handles platforms where the variable is undefined and expansion leaves the literal
            // text.
            if (opts.CacheLocation == @"%USERPROFILE%") opts.CacheLocation = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Resolve library path
            if (!Path.IsPathRooted(opts.LibraryLocation))
            {
                var currentFolder = Directory.GetCurrentDirectory();
                opts.LibraryLocation = Path.Combine(currentFolder, opts.LibraryLocation);
            }

            // Set library path to "Library" if not already set
            if (Path.GetFileName(opts.LibraryLocation) != "Library")
            {
                // "." becomes "<current dir>/Library"; a path already ending in "Library" is kept.
                opts.LibraryLocation = Path.Combine(opts.LibraryLocation, "Library");
            }

            // Resolve cache paths
            var cachePath = Path.Combine(opts.CacheLocation, c_cacheFolderName);
            var namedCachePath = Path.Combine(cachePath, opts.CacheName);
            var namedCacheLibraryPath = Path.Combine(namedCachePath, "Library");

            // Auto move? Or forced to cache.
            if (Directory.Exists(opts.LibraryLocation) && opts.Mode.ToLower() != "from")
            {
                Debug.Log($"Moving Library to cache: {opts.CacheName}");

                // Old Library exists remove it, don't cache the same project in two places
                if (Directory.Exists(namedCacheLibraryPath))
                {
                    Debug.Log($"Found old Library in cache. Removing...");
                    // The old cached copy is replaced rather than merged; Directory.Move fails if
                    // the destination already exists.
                    Directory.Delete(namedCacheLibraryPath, recursive: true);
                }
                else
                {
                    // Create a new cache directory
                    Directory.CreateDirectory(namedCachePath);
                }

                // Move Library/ from project
                Directory.Move(opts.LibraryLocation, namedCacheLibraryPath);
            }
            else if (opts.Mode.ToLower() != "to")
            {
                // Cache not present.
                if (!Directory.Exists(namedCacheLibraryPath))
                {
                    // No error
                    // We want to continue building in the case of a cache miss
                    return 0;
                }

                // Move the cache back if no project Library is present
                Debug.Log($"Moving Library from cache: {opts.CacheName}");

                // Move named cache folder back to project
                Directory.Move(namedCacheLibraryPath, opts.LibraryLocation);

                // Remove named cache if is empty
                var namedCacheFolders = Directory.GetDirectories(namedCachePath);
                // Only subfolders are counted; loose files do not keep the folder, and the
                // recursive delete removes them.
                if (namedCacheFolders.Length == 0)
                {
                    Directory.Delete(namedCachePath, recursive: true);
                }

                // Remove cache if is empty
                var cacheFolders = Directory.GetDirectories(cachePath);
                // The shared ".librarycache" root is removed once no named cache is left in it.
                if (cacheFolders.Length == 0)
                {
                    Directory.Delete(cachePath, recursive: true);
                }
            }

            return 0;
        }

        /// <summary>
        /// Retrives and displays current application version Or the
        /// Unity version of the given project.
        /// </summary>
        public static int FromVersionOptions(VersionOptions opts)
        {
            // Locate Unity Project Version
            string? projectVersion = Helpers.GetUnityVersionFromProjectPath(opts.ProjectPath);
            if (string.IsNullOrEmpty(projectVersion)) return 1;

            Console.WriteLine(projectVersion);

            return 0;
        }
    }
}
