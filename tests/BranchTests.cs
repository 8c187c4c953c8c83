/*
 * Runs the tool's failure paths and rarer branches through ToolTest, using the stub Hub and
 * editor, and checks exit codes and the combined console text. The cache test chains its steps, so
 * each step depends on the folders the run before it left behind.
 */
using System.IO;
using Xunit;

namespace UnityBuilder.Tests
{
    /// <summary>
    /// The branches and error paths that the jobs rest on.
    /// </summary>
    public class BranchTests : ToolTest
    {
        [Fact]
        public void CacheModesAndMisses()
        {
            var library = Path.Combine(Project, "Library");
            var cachedLibrary = Path.Combine(Root, ".librarycache", "main", "Library");
            // Every cache run uses the cache name main, Root as the cache folder and the project
            // as the Library's parent; only the mode changes.
            string[] Cache(string mode) => new[] { "cache", "-n", "main", "-c", Root, "-l", Project, "-m", mode };

            // A miss is no error and creates nothing
            Assert.Equal(0, Run(Cache("auto")));
            Assert.False(Directory.Exists(Path.Combine(Root, ".librarycache")));

            // "from" leaves a present Library alone when nothing is cached
            Directory.CreateDirectory(library);
            Assert.Equal(0, Run(Cache("from")));
            Assert.True(Directory.Exists(library));

            // An older cached Library is replaced
            Directory.CreateDirectory(Path.Combine(cachedLibrary, "old"));
            Directory.CreateDirectory(Path.Combine(library, "new"));
            // The cache holds old and the project's Library holds new, so old must be dropped
            // before the move; the upper-case mode is expected to act as to.
            Assert.Equal(0, Run(Cache("TO")));
            Assert.Contains("Found old Library in cache", Output);
            Assert.True(Directory.Exists(Path.Combine(cachedLibrary, "new")));
            Assert.False(Directory.Exists(Path.Combine(cachedLibrary, "old")));

            // "to" never restores
            Assert.Equal(0, Run(Cache("to")));
            // The run before moved the Library away, so a second to with only the cache present
            // leaves the project without a Library.
            Assert.False(Directory.Exists(library));

            // Restoring one cache keeps the others
            Directory.CreateDirectory(Path.Combine(Root, ".librarycache", "other", "Library"));
            Assert.Equal(0, Run(Cache("from")));
            Assert.True(Directory.Exists(Path.Combine(library, "new")));
            // Restoring moves main's Library back into the project and deletes main's folder, but
            // the other cache stays.
            Assert.False(Directory.Exists(Path.Combine(Root, ".librarycache", "main")));
            Assert.True(Directory.Exists(Path.Combine(Root, ".librarycache", "other")));
        }

        [Fact]
        public void ProjectVersionFailsWithoutProjectOrVersionFile()
        {
            Assert.Equal(1, Run("project-version", "-p", Path.Combine(Root, "missing")));
            Assert.Contains("Failed to find Unity project", Output);

            Directory.CreateDirectory(Path.Combine(Root, "empty"));
            Assert.Equal(1, Run("project-version", "-p", Path.Combine(Root, "empty")));
            Assert.Contains("Failed to find ProjectVersion.txt", Output);
        }

        [Fact]
        public void BuildFailsWithoutMatchingEditor()
        {
            var older = Path.Combine(Root, "older");
            WriteProject(older, "2020.1.0f1");
            // The stub Hub lists no 2020.1.0f1 editor, so the build stops before the method runs.
            Assert.Equal(1, Run("build", "-h", Stubs, "-p", older, "-m", "Some.Method"));
            Assert.Contains("Unity project version 2020.1.0f1 is not installed.", Output);

            Assert.Equal(1, Run("build", "-h", Path.Combine(Root, "noHub"), "-p", Project, "-m", "Some.Method"));
            Assert.Contains("Failed to locate Unity Hub installation", Output);

            Assert.Equal(1, Run("build", "-i", Path.Combine(Root, "noEditor"), "-p", Project, "-m", "Some.Method"));
            Assert.Contains("Failed to locate Unity installation", Output);
        }

        [Fact]
        public void BuildGoesOnWhenEditorRefusesLicence()
        {
            // A refused licence is reported but does not fail the build: the method still runs and
            // the exit code stays 0.
            Assert.Equal(0, Run("build", "-h", Stubs, "-p", Project, "-l", "some.ulf", "-m", "Some.Method"));
            Assert.Contains("licence file some.ulf refused", Output);
            Assert.Contains("executing Some.Method", Output);
        }

        [Fact]
        public void BuildUnderXvfbGivesEditorDisplay()
        {
            Assert.Equal(0, Run("build", "-h", Stubs, "-p", Project, "-m", "Some.Method", "-x"));
            // With -x the editor starts through xvfb-run -a, which picks a free display, and the
            // stub prints the display it received.
            Assert.Matches("display :[0-9]+", Output);
        }

        [Fact]
        public void BuildPassesLocalAddressForLocalhostAccelerator()
        {
            Assert.Equal(0, Run("build", "-h", Stubs, "-p", Project, "-m", "Some.Method", "-a", "localhost"));
            // localhost is replaced by the machine's address before it reaches the editor, so the
            // expected text uses the same lookup.
            Assert.Contains($"accelerator {Helpers.GetLocalIP()}", Output);
        }
    }
}
