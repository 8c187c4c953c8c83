using System;
using System.IO;
using Xunit;

// The console and the current folder are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnityBuilder.Tests
{
    /// <summary>
    /// Runs the tool through its Main, as a build machine starts it, on a fresh project folder.
    /// </summary>
    public abstract class ToolTest : IDisposable
    {
        protected static readonly string Stubs = FindStubs();

        protected readonly string Root = Directory.CreateTempSubdirectory("unitybuilder").FullName;

        protected string Project => Path.Combine(Root, "project");

        /// <summary>
        /// What the last run wrote to stdout and stderr.
        /// </summary>
        protected string Output { get; private set; } = "";

        protected ToolTest()
        {
            WriteProject(Project, "2021.3.1f1");
        }

        protected static void WriteProject(string path, string version)
        {
            Directory.CreateDirectory(Path.Combine(path, "ProjectSettings"));
            File.WriteAllText(Path.Combine(path, "ProjectSettings", "ProjectVersion.txt"),
                $"m_EditorVersion: {version}\nm_EditorVersionWithRevision: {version} (0123456789ab)\n");
        }

        protected int Run(params string[] args)
        {
            var console = new StringWriter();
            var (stdout, stderr) = (Console.Out, Console.Error);
            Console.SetOut(console);
            Console.SetError(console);
            try
            {
                return (int)typeof(Helpers).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
            }
            finally
            {
                Console.SetOut(stdout);
                Console.SetError(stderr);
                Output = console.ToString();
            }
        }

        private static string FindStubs()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs"))) folder = folder.Parent!;
            return Path.Combine(folder.FullName, "stubs");
        }

        public void Dispose()
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
