/*
 * Runs each job end to end through ToolTest, using the stubs, and checks exit codes, printed text
 * and the files left behind. Builds reach the stub editor either through the stub Hub (-h) or
 * through an install folder (-i). The activation test starts a stub licence server on a free local
 * port and points the tool at it through UNITY_LICENSE_HOST, which changes the current folder and
 * the environment while it runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System;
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
            // This is the version ToolTest writes into ProjectVersion.txt for every fresh project.
            Assert.Equal("2021.3.1f1", Output.Trim());
        }

        [Fact]
        public void CacheMovesLibraryOutAndBack()
        {
            Directory.CreateDirectory(Path.Combine(Project, "Library"));
            File.WriteAllText(Path.Combine(Project, "Library", "asset"), "imported");
            var cached = Path.Combine(Root, ".librarycache", "main", "Library", "asset");

            // The same command run twice moves the Library into Root/.librarycache/main and then
            // back; after that, the empty cache folder is removed as well.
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

            // A Hub that writes much to its error stream is not blocked on it
            var hub = Path.Combine(Root, "Unity Hub");
            // The wrapper writes 200000 bytes to stderr, more than a default Linux pipe buffer
            // holds, then hands over to the stub Hub; if that stream were redirected and never
            // read, the Hub would stall.
            File.WriteAllText(hub, $"#!/usr/bin/env bash\nhead -c 200000 /dev/zero >&2\nexec \"{Stubs}/Unity Hub\" \"$@\"\n");
            // bash needs the script to be readable as well as executable.
            File.SetUnixFileMode(hub, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Assert.Equal(0, Run("build", "-h", hub, "-p", Project, "-m", "Some.Method"));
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

            // The file keeps Unity's YAML header and tag lines; bundleVersion is expected to come
            // back as Version.
            var player = Helpers.GetUnityProjectSettingsFromPath(Project)!.PlayerSettings;

            Assert.Equal(("Space Game", "Studio", "1.4.2"), (player.ProductName, player.CompanyName, player.Version));
        }

        [Fact]
        public void ActivateFilesRequestWithLicenceSiteAndIsRefused()
        {
            // The robot's browser is Debian's Chromium, linked where the fetcher looks
            Process.Start("bash", new[] { Path.Combine(Stubs, "link-chromium"), AppContext.BaseDirectory }).WaitForExit();

            // Binding to port 0 lets the OS choose a free port; the listener stops right away so
            // the stub server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var server = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "license-server"), $"{port}") { RedirectStandardOutput = true })!;
            server.StandardOutput.ReadLine();    // Listening

            var folder = Directory.GetCurrentDirectory();
            // Licence requests go to this address, and the current folder becomes Root because the
            // licence request file is written there.
            Environment.SetEnvironmentVariable("UNITY_LICENSE_HOST", $"http://127.0.0.1:{port}");
            Directory.SetCurrentDirectory(Root);
            try
            {
                Assert.Equal(0, Run("activate", "-i", Path.Combine(Stubs, "Editor", "2021.3.1f1", "Editor"), "-u", "dev@example.com", "-p", "secret"));
            }
            finally
            {
                // The current folder is shared by the whole process, so it is put back even when
                // the run fails.
                Directory.SetCurrentDirectory(folder);
                server.Kill();
                server.WaitForExit();
            }

            // The few lines the stand-in printed wait in its output pipe
            var received = server.StandardOutput.ReadToEnd().Split('\n');
            int Count(string request) => received.Count(line => line.StartsWith(request));
            // Each request appears three times: the first attempt plus the two retries shown in
            // the output.
            Assert.Equal(3, Count("POST /manual application/x-www-form-urlencoded dev@example.com"));
            Assert.Equal(3, Count("POST /genesis/activation/create-transaction text/xml <?xml"));
            Assert.Equal(3, Count("PUT /genesis/activation/update-transaction application/json {\"transaction\":{\"serial\":{\"type\":\"personal\"}}}"));
            Assert.Equal(3, Count("POST /genesis/activation/download-license"));
            Assert.Contains("retrying 2 more times", Output);
            Assert.Contains("retrying 1 more times", Output);
            Assert.Contains($"licence file {Path.Combine(Root, "Unity_v2021.3.1f1.ulf")} refused", Output);
            // No request or licence file is left at the top of Root once activation ends.
            Assert.Empty(Directory.GetFiles(Root));
        }
    }
}
