/*
 * Runs the newer launcher's WebModel against the stub update server from the shared fixture. It
 * reads a published version, installs into an empty folder and checks that no update is then
 * needed. A hand-edited file must count as damaged and be restored by a second download, and a
 * download of an unknown project must carry the server's refusal text.
 */
using WebUpdaterClient_Windows;
using Xunit;

namespace WebUpdaterClient.Tests
{
    [Collection(UpdateServerCollection.Name)]
    public class LauncherUpdateTests
    {
        private readonly UpdateServerFixture server;

        public LauncherUpdateTests(UpdateServerFixture server) => this.server = server;

        [Fact]
        public void GetLastVersionGivesServerVersionOrNotFound()
        {
            // The stub builds its file list from disk at each request, so writing the project just
            // before the call is enough.
            server.Publish("Versioned", "1.2.3", "app.exe", ("app.exe", "main"));

            Assert.Equal(new Version(1, 2, 3), WebModel.GetLastVersion("Versioned", out string? error));
            Assert.Null(error);

            // For an unknown project the stub answers with an empty body, which must come back as
            // null with an explanatory error.
            Assert.Null(WebModel.GetLastVersion("Unknown", out error));
            Assert.Contains("was not found", error);
        }

        [Fact]
        public async Task InstallVerifyAndUpdate()
        {
            server.Publish("Installed", "2.0", "app.exe", ("app.exe", "main program"), ("data/readme.txt", "read me"));
            string folder = server.NewInstallFolder();
            string readme = Path.Combine(folder, "data", "readme.txt");

            // The state of an empty folder lists no files, so the server's zip holds app.exe,
            // data/readme.txt and manifest.xml.
            WebModel.DownloadResult result = await WebModel.SendManifestAndUpdateProjectAsync(folder, WebModel.InspectLocal(folder), "Installed", "2.0");

            Assert.True(result.Applied);
            Assert.Null(result.Error);
            Assert.Equal(File.ReadAllBytes(Path.Combine(server.Data, "Installed", "app.exe")), File.ReadAllBytes(Path.Combine(folder, "app.exe")));
            Assert.Equal("read me", File.ReadAllText(readme));
            Assert.True(File.Exists(Path.Combine(folder, "manifest.xml")));
            Assert.False(File.Exists(Path.Combine(folder, "publish.zip")));

            WebModel.LocalState local = WebModel.InspectLocal(folder);
            Assert.True(local.Installed);
            Assert.Equal("2.0", local.Version);
            Assert.Equal("app.exe", local.MainFile);
            Assert.Equal(0, local.Damaged);
            // The server answers 400 when the version and every hash match, which must read as no
            // update needed.
            Assert.False(WebModel.NeedToUpdate(folder, local, "Installed", "2.0"));
            Assert.Equal("No need to update!", ProjectModel.Status);

            // Changing the text changes the file's SHA-256, so it no longer matches the manifest
            // entry.
            File.WriteAllText(readme, "changed by hand");
            local = WebModel.InspectLocal(folder);
            Assert.Equal(1, local.Damaged);
            Assert.True(WebModel.NeedToUpdate(folder, local, "Installed", "2.0"));

            result = await WebModel.SendManifestAndUpdateProjectAsync(folder, local, "Installed", "2.0");
            Assert.True(result.Applied);
            Assert.Equal("read me", File.ReadAllText(readme));
        }

        [Fact]
        public async Task DownloadOfUnknownProjectGivesServerReason()
        {
            string folder = server.NewInstallFolder();

            WebModel.DownloadResult result = await WebModel.SendManifestAndUpdateProjectAsync(folder, WebModel.InspectLocal(folder), "Unknown", "1.0");

            Assert.False(result.Applied);
            // The server's 404 body, quotes included, must appear unchanged after the prefix.
            Assert.Equal("The update server refused the download: Project \"Unknown\" was not found.", result.Error);
        }
    }
}
