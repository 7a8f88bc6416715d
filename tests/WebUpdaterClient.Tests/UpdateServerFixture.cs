using Microsoft.AspNetCore.Builder;
using Xunit;

namespace WebUpdaterClient.Tests
{
    /// <summary>
    /// Starts stubs/UpdateServer on a free port of 127.0.0.1, on data that the tests write, and
    /// points UPDATE_HOST at it.
    /// </summary>
    public sealed class UpdateServerFixture : IAsyncLifetime
    {
        private readonly string root = Directory.CreateTempSubdirectory("updater-tests").FullName;
        private WebApplication? server;

        public string Data => Path.Combine(root, "data");

        public async Task InitializeAsync()
        {
            server = UpdateServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", Data, "--Logging:LogLevel:Default", "Warning" });
            await server.StartAsync();
            Environment.SetEnvironmentVariable("UPDATE_HOST", server.Urls.First() + "/");
        }

        public async Task DisposeAsync()
        {
            await server!.DisposeAsync();
            Directory.Delete(root, true);
        }

        /// <summary>Writes a project's files (relative path, text) and its manifest.xml.</summary>
        public void Publish(string project, string version, string mainFile, params (string Path, string Text)[] files)
        {
            string folder = Path.Combine(Data, project);
            foreach ((string path, string text) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
                File.WriteAllText(Path.Combine(folder, path), text);
            }
            File.WriteAllText(Path.Combine(folder, "manifest.xml"),
                $"<Project><Version>{version}</Version><MainFile>{mainFile}</MainFile></Project>");
        }

        public string NewInstallFolder() => Directory.CreateDirectory(Path.Combine(root, "install", Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// One server for all tests that use it; they run one at a time, since UPDATE_HOST and
    /// ProjectModel.Status are shared by the whole process.
    /// </summary>
    [CollectionDefinition(Name)]
    public class UpdateServerCollection : ICollectionFixture<UpdateServerFixture>
    {
        public const string Name = "update server";
    }
}
