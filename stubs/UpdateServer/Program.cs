// Stand-in for the launchers' update server, which is not available here.
// It serves the projects under a data folder (--data): <data>/<project>/ holds a project's published
// files and a manifest.xml that gives its <Version> and <MainFile>. The <Files> list is made from
// the files on disk at each request.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

UpdateServer.Server.Create(args).Run();

namespace UpdateServer
{
    public static class Server
    {
        public static WebApplication Create(string[] args)
        {
            WebApplication app = WebApplication.CreateBuilder(args).Build();
            string root = Path.GetFullPath(app.Configuration["data"] ?? "data");

            // An empty body tells the launcher that there is no such project.
            app.MapGet("/Download/GetLastVersion", (string? project) =>
                LoadManifest(root, project)?.Root?.Element("Version")?.Value ?? string.Empty);

            // 200 when the client has to update, 400 when it matches the server.
            app.MapPost("/Download/NeedToUpdate", async (HttpRequest request) =>
            {
                (string project, XDocument? manifest, XDocument? client) = await ReadForm(root, request);
                if (manifest == null)
                    return Results.Text($"Project \"{project}\" was not found.", statusCode: 404);

                bool same = client != null
                    && client.Root?.Element("Version")?.Value == manifest.Root!.Element("Version")?.Value
                    && !ChangedFiles(manifest, client).Any();
                return same ? Results.BadRequest() : Results.Ok();
            });

            // A zip of the full manifest.xml and of each file that the client lacks or holds in
            // another version.
            app.MapPost("/Download/LoadProject", async (HttpRequest request) =>
            {
                (string project, XDocument? manifest, XDocument? client) = await ReadForm(root, request);
                if (manifest == null)
                    return Results.Text($"Project \"{project}\" was not found.", statusCode: 404);

                string projectPath = Path.Combine(root, project);
                using MemoryStream zip = new MemoryStream();
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    foreach (string relative in ChangedFiles(manifest, client))
                        archive.CreateEntryFromFile(Path.Combine(projectPath, relative), relative);

                    using Stream entry = archive.CreateEntry("manifest.xml").Open();
                    manifest.Save(entry);
                }
                return Results.File(zip.ToArray(), "application/zip", "publish.zip");
            });

            return app;
        }

        // The project's manifest.xml with its <Files> listed from disk; null when there is no such project.
        private static XDocument? LoadManifest(string root, string? project)
        {
            if (string.IsNullOrEmpty(project)) return null;
            string path = Path.Combine(root, project, "manifest.xml");
            if (!File.Exists(path)) return null;

            XDocument manifest = XDocument.Load(path);
            manifest.Root!.Element("Files")?.Remove();
            manifest.Root.Add(new XElement("Files", ListFiles(Path.GetDirectoryName(path)!, path)));
            return manifest;
        }

        private static IEnumerable<XElement> ListFiles(string directory, string manifestPath)
        {
            foreach (string file in Directory.GetFiles(directory).Where(f => f != manifestPath).Order())
            {
                // Upper-case hex SHA-256, as the launcher computes it.
                yield return new XElement("File",
                    new XAttribute("Name", Path.GetFileName(file)),
                    new XAttribute("Size", new FileInfo(file).Length),
                    new XAttribute("Hash", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))));
            }

            foreach (string sub in Directory.GetDirectories(directory).Order())
                yield return new XElement("Directory", new XAttribute("Name", Path.GetFileName(sub)), new XElement("Files", ListFiles(sub, manifestPath)));
        }

        // The form that both launchers post: the project, the server's manifest of it (null when
        // there is no such project) and the client's manifest from the "manifestFile" part (null
        // when it sent none).
        private static async Task<(string, XDocument?, XDocument?)> ReadForm(string root, HttpRequest request)
        {
            IFormCollection form = await request.ReadFormAsync();
            string project = form["project"].ToString();
            IFormFile? file = form.Files["manifestFile"];
            XDocument? client = null;
            if (file != null)
            {
                await using Stream stream = file.OpenReadStream();
                client = await XDocument.LoadAsync(stream, LoadOptions.None, CancellationToken.None);
            }
            return (project, LoadManifest(root, project), client);
        }

        // Relative paths, joined with '/', of the server's files that the client's manifest lacks or
        // lists with another hash.
        private static IEnumerable<string> ChangedFiles(XDocument server, XDocument? client)
        {
            Dictionary<string, string?> installed = Flatten(client?.Root?.Element("Files"), "");
            return Flatten(server.Root!.Element("Files"), "")
                .Where(f => !installed.TryGetValue(f.Key, out string? hash) || !string.Equals(hash, f.Value, StringComparison.OrdinalIgnoreCase))
                .Select(f => f.Key);
        }

        private static Dictionary<string, string?> Flatten(XElement? files, string prefix, Dictionary<string, string?>? result = null)
        {
            result ??= new Dictionary<string, string?>();
            if (files == null) return result;

            foreach (XElement file in files.Elements("File"))
                result[prefix + (string?)file.Attribute("Name")] = (string?)file.Attribute("Hash");
            foreach (XElement directory in files.Elements("Directory"))
                Flatten(directory.Element("Files"), prefix + (string?)directory.Attribute("Name") + "/", result);
            return result;
        }
    }
}
