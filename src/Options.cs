/*
 * Declares the four command-line verbs the parser accepts. Startup's Main hands each parsed type
 * to its own handler and returns 1 on any parse error. Defaults here are raw strings that the
 * handlers later resolve into real paths.
 */
using CommandLine;

namespace UnityBuilder
{
    /// <summary>
    /// Because this verb is the default, arguments given without a verb name are parsed into this
    /// type.
    /// </summary>
    [Verb("build", isDefault: true, HelpText = "Installs a new version or component of a Unity installation.")]
    public class Options
    {
        #region Properties

        /// <summary>
        /// The default "." means the current directory; the version lookup expands environment
        /// variables in it before checking that it exists.
        /// </summary>
        [Option('p', "projectPath", Default = ".", Required = false, HelpText = "Path to the Unity project to build.")]
        public string? ProjectPath { get; set; }

        [Option('m', "executeMethod", Required = false, HelpText = "Method to execute on the Unity project.")]
        public string? ExecuteMethod { get; set; }

        [Option('a', "acceleratorIP", Required = false, HelpText = "Path to the Unity Hub installation. localhost = local IP")]
        public string? AcceleratorIP { get; set; }

        /// <summary>
        /// The default still holds a literal %PROGRAMFILES% token until some later code expands it.
        /// </summary>
        [Option('h', "unityHubPath", Default = c_defaultHubPath, Required = false, HelpText = "Path to the Unity Hub installation.")]
        public string? UnityHubPath { get; set; }

        /// <summary>
        /// When this is set, FromOptions skips the hub lookup and appends the project version and
        /// Editor folder if the directory exists and its path lacks that version.
        /// </summary>
        [Option('i', "installationPath", Required = false, HelpText = "Direct path to the desired Unity installation.")]
        public string? InstallationPath { get; set; }
        
        [Option('x', "useXvfb", Default = false, Required = false, HelpText = "Whether or not xvfb should be used. (For containers with no x-session)")]
        public bool UseXvfb { get; set; }

        /// <summary>
        /// The empty default makes FromOptions skip license activation.
        /// </summary>
        [Option('l', "licenseFile", Default = "", Required = false, HelpText = "License file to apply before building.")]
        public string LicenseFile { get; set; }

        [Option('v', "verbose", Required = false, HelpText = "Set output to verbose messages.")]
        public bool Verbose { get; set; }

        #endregion

        #region Constants

        public const string c_defaultHubPath = @"%PROGRAMFILES%\Unity Hub\";

        public const string c_defaultInstallPath = @"%PROGRAMFILES%\Unity\Hub\Editor\";

        #endregion
    }

    [Verb("activate", isDefault: false, HelpText = "Activates the specified unity instance using the given credentials.")]
    public class ActivateOptions
    {
        #region Properties

        [Option('i', "installationPath", Required = false, HelpText = "Direct path to the desired Unity installation.")]
        public string? InstallationPath { get; set; }

        /// <summary>
        /// A missing required value is a parse error, so Main returns 1 without activating.
        /// </summary>
        [Option('u', "username", Required = true, HelpText = "Your Unity email.")]
        public string? Username { get; set; }

        [Option('p', "password", Required = true, HelpText = "Your Unity password.")]
        public string? Password { get; set; }

        #endregion
    }


    [Verb("cache", isDefault: false, HelpText = "Moves the unity library to and from the specified cache.")]
    public class CacheOptions
    {
        #region Properties

        /// <summary>
        /// Becomes a subfolder of the .librarycache folder under CacheLocation.
        /// </summary>
        [Option('n', "cacheName", Required = true, HelpText = "The name or ID of this specific cache.")]
        public string CacheName { get; set; }

        /// <summary>
        /// FromCacheOptions expands this value, and if the token survives expansion it uses the
        /// user profile folder instead.
        /// </summary>
        [Option('c', "cacheLocation", Default = @"%USERPROFILE%", Required = false, HelpText = @"Path to the directory where the cache will be made or restored from. ~ on Unix.")]
        public string CacheLocation { get; set; }

        /// <summary>
        /// A relative value is joined to the current directory, then "Library" is appended unless
        /// it is already the last segment.
        /// </summary>
        [Option('l', "libraryLocation", Default = ".", Required = false, HelpText = @"Location of the Unity Library folder.")]
        public string LibraryLocation { get; set; }

        /// <summary>
        /// Compared in lower case: "from" forbids caching and "to" forbids restoring. Any other
        /// value, such as auto, picks the direction by whether the Library folder exists.
        /// </summary>
        [Option('m', "mode", Default = @"auto", Required = false, HelpText = @"Force a specific mode [to|from|auto] the cache.")]
        public string Mode { get; set; }

        #endregion
    }


    [Verb("project-version", isDefault: false, HelpText = "Displays the current application version Or the Unity version of the given project.")]
    public class VersionOptions
    {
        #region Properties

        [Option('p', "projectPath", Required = true, HelpText = "Path to the Unity project.")]
        public string? ProjectPath { get; set; }

        #endregion
    }
}
