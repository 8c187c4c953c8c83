using System.IO;
using Xunit;

namespace UnityBuilder.Tests
{
    /// <summary>
    /// One test a job, each started as on a build machine.
    /// </summary>
    public class JobTests : ToolTest
    {
        [Fact]
        public void ProjectVersionPrintsEditorVersion()
        {
            Assert.Equal(0, Run("project-version", "-p", Project));
            Assert.Equal("2021.3.1f1", Output.Trim());
        }

        [Fact]
        public void CacheMovesLibraryOutAndBack()
        {
            Directory.CreateDirectory(Path.Combine(Project, "Library"));
            File.WriteAllText(Path.Combine(Project, "Library", "asset"), "imported");
            var cached = Path.Combine(Root, ".librarycache", "main", "Library", "asset");

            Assert.Equal(0, Run("cache", "-n", "main", "-c", Root, "-l", Project));
            Assert.True(File.Exists(cached));
            Assert.False(Directory.Exists(Path.Combine(Project, "Library")));

            Assert.Equal(0, Run("cache", "-n", "main", "-c", Root, "-l", Project));
            Assert.Equal("imported", File.ReadAllText(Path.Combine(Project, "Library", "asset")));
            Assert.False(Directory.Exists(Path.Combine(Root, ".librarycache")));
        }

        [Fact]
        public void BuildRunsMethodInEditorFoundThroughHub()
        {
            Assert.Equal(0, Run("build", "-h", Stubs, "-p", Project, "-m", "Some.Method"));
            Assert.Contains($"executing Some.Method in {Project}", Output);
        }

        [Fact]
        public void BuildRunsMethodInEditorUnderInstallPath()
        {
            Assert.Equal(0, Run("build", "-i", Path.Combine(Stubs, "Editor"), "-p", Project, "-m", "Some.Method"));
            Assert.Contains($"executing Some.Method in {Project}", Output);
        }

        [Fact]
        public void PlayerSettingsAreRead()
        {
            File.WriteAllText(Path.Combine(Project, "ProjectSettings", "ProjectSettings.asset"),
                "%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n--- !u!129 &1\nPlayerSettings:\n  m_ObjectHideFlags: 0\n" +
                "  productName: Space Game\n  companyName: Studio\n  bundleVersion: 1.4.2\n");

            var player = Helpers.GetUnityProjectSettingsFromPath(Project)!.PlayerSettings;

            Assert.Equal(("Space Game", "Studio", "1.4.2"), (player.ProductName, player.CompanyName, player.Version));
        }
    }
}
