/*
 * Runs the older launcher against the shared stub server: it reads version 3.1 and installs a
 * project whose main file sits in a subfolder.
 */
using DebianWebUpdaterClient_Windows;
using Xunit;

namespace WebUpdaterClient.Tests
{
    [Collection(UpdateServerCollection.Name)]
    public class OlderLauncherUpdateTests
    {
        private readonly UpdateServerFixture server;

        public OlderLauncherUpdateTests(UpdateServerFixture server) => this.server = server;

        [Fact]
        public async Task GetsVersionAndInstallsIntoEmptyFolder()
        {
            server.Publish("Older", "3.1", "bin/tool.exe", ("bin/tool.exe", "tool"), ("settings.ini", "a=1"));
            string folder = server.NewInstallFolder();

            Assert.Equal(new Version(3, 1), WebModel.GetLastVersion("Older"));
            // The stub names nested entries with '/', so bin/tool.exe must land in a bin folder.
            Assert.True(await WebModel.SendManifestAndUpdateProjectAsync(folder, "Older", "3.1"));

            Assert.Equal("tool", File.ReadAllText(Path.Combine(folder, "bin", "tool.exe")));
            Assert.Equal("a=1", File.ReadAllText(Path.Combine(folder, "settings.ini")));
            // The main file is read back from the manifest.xml that comes in the zip.
            Assert.Equal("bin/tool.exe", ProjectModel.GetMainFile(Path.Combine(folder, "manifest.xml")));
            Assert.False(File.Exists(Path.Combine(folder, "publish.zip")));
        }
    }
}
