/*
 * Talks to an HTTP update server and applies updates to a local project folder. InspectLocal reads
 * manifest.xml, checks each listed file's size and SHA-256 hash, and builds a LocalState whose
 * manifest bytes have the damaged entries removed. NeedToUpdate and
 * SendManifestAndUpdateProjectAsync both post those bytes, with the project name and version, as a
 * multipart form. SendManifestAndUpdateProjectAsync streams the returned zip to publish.zip and
 * extracts it into the folder. GetLastVersion separately fetches the newest version string with
 * retries. Progress and messages go to the static ProjectModel.Status and Progress, and every
 * request reads its base address from HostUrl.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace WebUpdaterClient_Windows
{
    public class WebModel
    {
        /// <summary>
        /// Must end with '/', because endpoint paths such as "Download/LoadProject" are appended to
        /// it directly.
        /// </summary>
        public const string Host = "https://updates.example/Updater/";

        /// <summary>
        /// The update server: UPDATE_HOST when it is set, else Host; read at each use.
        /// </summary>
        public static string HostUrl => Environment.GetEnvironmentVariable("UPDATE_HOST") ?? Host;


        // Receive the last available version from the update server.
        // Returns null when the server cannot be reached or answers with nonsense.
        public static Version? GetLastVersion(string project, out string? error)
        {
            error = null;

            // The project name is escaped, so a name with '&', '#' or spaces reaches the server whole.
            string url = HostUrl + "Download/GetLastVersion?project=" + Uri.EscapeDataString(project);

            using HttpClient client = new HttpClient();
            // Each attempt can wait up to 10 s, and every failed attempt is followed by a 1 s
            // pause, so three failures take about 3 × (10 + 1) = 33 s at most.
            client.Timeout = TimeSpan.FromSeconds(10);

            // Only connection failures and non-success status codes are retried; a 2xx reply with
            // an empty or unparsable body returns at once.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // .Result blocks the calling thread, and failures arrive wrapped in
                // AggregateException, which InnerMessage unwraps for the log.
                try
                {
                    using HttpResponseMessage response = client.GetAsync(url).Result;

                    if (response.IsSuccessStatusCode)
                    {
                        string? raw = response.Content.ReadAsStringAsync().Result?.Trim();

                        // An empty body in a successful reply is reported as the project not being
                        // found.
                        if (string.IsNullOrEmpty(raw))
                        {
                            error = $"Project \"{project}\" was not found on the update server.";
                            Logger.Write(error);
                            return null;
                        }

                        // Version.TryParse needs two to four numeric parts: "1.2.3" parses, while
                        // "1" or "v1.2" fails and is reported as invalid.
                        if (Version.TryParse(raw, out Version? version))
                        {
                            Logger.Write($"Last version on server: {version}");
                            return version;
                        }

                        error = $"The update server returned an invalid version: \"{Shorten(raw)}\".";
                        Logger.Write(error);
                        return null;
                    }
                    else
                    {
                        // This message stays as the final error if every attempt fails this way; a
                        // later exception overwrites it.
                        error = $"The update server answered {(int)response.StatusCode} {response.StatusCode}.";
                        Logger.Write($"GetLastVersion attempt {attempt + 1}: {error}");
                    }
                }
                catch (Exception ex)
                {
                    error = "Could not connect to the update server.";
                    Logger.Write($"GetLastVersion attempt {attempt + 1} failed: {InnerMessage(ex)}");
                }

                // Also runs after the third failed attempt, just before null is returned.
                Thread.Sleep(1000);
            }

            // Reached only after three failed attempts; error holds the message from the last one.
            return null;
        }

        private static string Shorten(string text)
        {
            // Null becomes empty; for example, a 1000-character HTML page becomes its first 300
            // characters plus "...".
            text = (text ?? string.Empty).Trim();
            return text.Length > 300 ? text.Substring(0, 300) + "..." : text;
        }

        /// <summary>
        /// Applied is true on full success, including an empty archive, and also when a failure
        /// happened after at least one file was written; Error is null on success and also when the
        /// server answered with a non-zip message.
        /// </summary>
        public sealed class DownloadResult
        {
            public bool Applied { get; set; }

            public string? Error { get; set; }
        }

        /// <summary>
        /// Exceptions from the download or extraction become an Error result, and the finally
        /// removes publish.zip whether the update succeeded, failed or was refused.
        /// </summary>
        public static async Task<DownloadResult> SendManifestAndUpdateProjectAsync(string projectPath, LocalState local, string project, string version)
        {
            try
            {
                // Awaited inside the try, not returned directly, so async exceptions reach the
                // catch and the zip is deleted only after extraction has finished.
                return await DownloadAndExtractAsync(projectPath, local, project, version);
            }
            catch (Exception ex)
            {
                Logger.Write("Download failed", ex);
                return new DownloadResult { Error = "Could not download the update: " + InnerMessage(ex) };
            }
            finally
            {
                TryDelete(Path.Combine(projectPath, "publish.zip"));
            }
        }

        private static async Task<DownloadResult> DownloadAndExtractAsync(string projectPath, LocalState local, string project, string version)
        {
            string manifestPath = Path.Combine(projectPath, "manifest.xml");
            string url = HostUrl + "Download/LoadProject";

            using HttpClient httpClient = new HttpClient();
            // The long timeout covers the wait while the server generates the package before it
            // answers.
            httpClient.Timeout = TimeSpan.FromMinutes(30);

            using MultipartFormDataContent form = new MultipartFormDataContent();

            // The two cases use different form fields: "manifestFile" carries the pruned manifest
            // bytes, and an empty "manifest" part is sent when there is no usable local manifest.
            if (local?.Manifest != null)
            {
                form.Add(new ByteArrayContent(local.Manifest), "manifestFile", Path.GetFileName(manifestPath));
            }
            else
            {
                form.Add(new StringContent(string.Empty), "manifest", "manifest.xml");
            }

            form.Add(new StringContent(project), "project");
            form.Add(new StringContent(version), "version");

            ProjectModel.Status = "Generating update package on server...";

            // Sent with ResponseHeadersRead, so the body is streamed to disk below rather than
            // buffered in memory first.
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };

            using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

            if (!response.IsSuccessStatusCode)
            {
                string reason = Shorten(await response.Content.ReadAsStringAsync());
                // A body starting with '<', such as an HTML error page, is replaced by the status,
                // for example "404 NotFound".
                if (string.IsNullOrEmpty(reason) || reason.StartsWith("<"))
                    reason = $"{(int)response.StatusCode} {response.StatusCode}";

                Logger.Write("LoadProject refused: " + reason);
                return new DownloadResult { Error = "The update server refused the download: " + reason };
            }

            // Only a body typed application/zip is treated as an update; any other successful
            // reply is shown as the status, and nothing is applied.
            if (response.Content.Headers.ContentType?.MediaType == "application/zip")
            {
                ProjectModel.Status = "Downloading new version. Please wait...";

                string archivePath = Path.Combine(projectPath, "publish.zip");

                if (File.Exists(archivePath))
                    File.Delete(archivePath);

                // Null when the server sends no Content-Length, for example with chunked transfer;
                // progress is then shown in MB instead of percent.
                long? contentLength = response.Content.Headers.ContentLength;

                using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                using (FileStream fileStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    byte[] buffer = new byte[8192];
                    long totalRead = 0;
                    int read;

                    while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        if (contentLength != null && contentLength > 0)
                        {
                            // The cast to double avoids integer division: 5,242,880 of 20,971,520
                            // bytes gives 25.00%, where long division would give 0.
                            double percent = (double)totalRead / contentLength.Value * 100;
                            ProjectModel.Progress = percent;
                            ProjectModel.Status = $"Downloading new version. Please wait... {percent:F2}%";
                        }
                        else
                        {
                            // For example, 3,145,728 bytes are shown as 3.00 MB.
                            ProjectModel.Status = $"Downloading new version. Please wait... {totalRead / 1024.0 / 1024.0:F2} MB";
                        }
                    }
                }

                // Both streams are closed by now, so the reported length is final and
                // ZipFile.OpenRead can open the file.
                Logger.Write($"Archive downloaded: {new FileInfo(archivePath).Length} bytes.");

                ProjectModel.Status = "Extracting files...";

                // Extract entry by entry, so the number of files written is known when one fails
                int extracted = 0;

                string basePath = Path.GetFullPath(projectPath);
                // The trailing separator keeps a sibling folder such as C:\App2 from passing a
                // prefix check against C:\App.
                string basePrefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;

                using (ZipArchive archive = ZipFile.OpenRead(archivePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // GetFullPath resolves ".." segments: an entry "../x.dll" under C:\App
                        // becomes C:\x.dll, which fails the check below.
                        string destination = Path.GetFullPath(Path.Combine(basePath, entry.FullName));

                        // The comparison ignores case, as Windows paths do, and an entry that
                        // resolves to the folder itself is also accepted.
                        if (!destination.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(destination, basePath, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Write("Archive entry outside the project folder: " + entry.FullName);
                            // Files already extracted stay on disk; Applied only reports whether
                            // there were any.
                            return new DownloadResult
                            {
                                Applied = extracted > 0,
                                Error = "Could not write " + entry.FullName + ": the entry lies outside the project folder."
                            };
                        }

                        // A directory entry has an empty Name because its FullName ends with '/',
                        // so only the folder is created.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destination);
                            continue;
                        }

                        // Parent folders are created here because an archive may list a file
                        // without a separate entry for its folder.
                        string? directory = Path.GetDirectoryName(destination);

                        if (!string.IsNullOrEmpty(directory))
                            Directory.CreateDirectory(directory);

                        try
                        {
                            // Overwrite is on, so installed files are replaced; a file that cannot
                            // be written, for example one held open by another process, throws
                            // here.
                            entry.ExtractToFile(destination, true);
                            extracted++;
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("Could not extract " + entry.FullName, ex);
                            // The update may be left half applied: earlier files are new and later
                            // ones are unchanged.
                            return new DownloadResult
                            {
                                Applied = extracted > 0,
                                Error = "Could not write " + entry.FullName + ": " + InnerMessage(ex)
                            };
                        }
                    }
                }

                Logger.Write($"Update applied: {extracted} files extracted.");

                ProjectModel.Status = "Archive successfully extracted and files updated.";

                // Also reached for an archive with no file entries, in which case zero files were
                // extracted.
                return new DownloadResult { Applied = true };
            }
            else
            {
                // The server's text is shown verbatim as the status; the result has Applied false
                // and Error null.
                string message = await response.Content.ReadAsStringAsync();
                Logger.Write("LoadProject: " + Shorten(message));
                ProjectModel.Status = message;
                return new DownloadResult();
            }
        }

        /// <summary>
        /// Follows only AggregateException wrappers, as thrown by .Result: AggregateException →
        /// HttpRequestException yields the HttpRequestException's message, and other inner
        /// exceptions are not followed.
        /// </summary>
        private static string InnerMessage(Exception ex)
        {
            while (ex is AggregateException && ex.InnerException != null)
                ex = ex.InnerException;

            return ex.Message;
        }

        /// <summary>
        /// Best effort: any failure is ignored, so cleanup in a finally never replaces the real
        /// result or throws.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch { }
        }

        // The installed state of the project, read from its manifest.xml.
        public sealed class LocalState
        {
            /// <summary>
            /// True only when manifest.xml loads and its root has a Files element.
            /// </summary>
            public bool Installed { get; set; }

            /// <summary>
            /// Text of the root's Version element, or null if the element is absent.
            /// </summary>
            public string? Version { get; set; }

            public string? MainFile { get; set; }

            // Files the manifest lists, but which are missing or different on disk.
            // Their entries are removed from the manifest.
            public int Damaged { get; set; }

            // The installed state with the damaged entries already removed
            public byte[]? Manifest { get; set; }
        }

        /// <summary>
        /// With no manifest, no Files element, or an unreadable file, the result is a default state
        /// with Installed false and Manifest null, so the requests send the empty "manifest" part
        /// instead.
        /// </summary>
        public static LocalState InspectLocal(string projectPath)
        {
            string manifestPath = Path.Combine(projectPath, "manifest.xml");

            if (!File.Exists(manifestPath))
                return new LocalState();

            try
            {
                ProjectModel.Status = "Verifying local files...";
                // Malformed XML throws here and is handled by the catch below.
                XDocument document = XDocument.Load(manifestPath);

                XElement? filesElement = document.Root?.Element("Files");
                if (filesElement == null)
                    return new LocalState();

                // The initializer runs in order, so Version and MainFile are read before
                // VerifyFiles removes entries from the same document.
                LocalState state = new LocalState
                {
                    Installed = true,
                    Version = document.Root!.Element("Version")?.Value,
                    MainFile = document.Root.Element("MainFile")?.Value,
                    Damaged = VerifyFiles(filesElement, projectPath, string.Empty)
                };

                // The damaged entries are now gone from the document
                using (MemoryStream stream = new MemoryStream())
                {
                    // Saved only to memory: manifest.xml on disk keeps its damaged entries, and
                    // only the copy sent to the server is pruned.
                    document.Save(stream);
                    state.Manifest = stream.ToArray();
                }

                return state;
            }
            catch (Exception ex)
            {
                Logger.Write("Local manifest is unreadable, treating the project as not installed", ex);
                return new LocalState();
            }
        }

        // Removes from the manifest every entry whose file is not present on disk as listed
        private static int VerifyFiles(XElement filesElement, string directory, string relative)
        {
            int damaged = 0;

            // ToList takes a snapshot first, because calling entry.Remove() during a live
            // Elements() enumeration could end the enumeration early.
            foreach (XElement entry in filesElement.Elements("File").ToList())
            {
                string? name = (string?)entry.Attribute("Name");
                // The expected layout is Files containing File elements with Name, Size and Hash
                // attributes, and Directory elements that have a Name and their own Files element.
                string? problem = string.IsNullOrEmpty(name)
                    ? "entry without a name"
                    : CheckFile(Path.Combine(directory, name), (string?)entry.Attribute("Size"), (string?)entry.Attribute("Hash"));

                if (problem != null)
                {
                    // relative is used only to make the log path readable, for example
                    // "bin\app.dll".
                    Logger.Write($"Damaged: {Path.Combine(relative, name ?? "?")} ({problem})");
                    entry.Remove();
                    damaged++;
                }
            }

            // Directory elements are never removed themselves; only File entries inside them are,
            // at any depth.
            foreach (XElement child in filesElement.Elements("Directory"))
            {
                string? name = (string?)child.Attribute("Name");
                XElement? inner = child.Element("Files");

                // A Directory element without a name or a Files child is skipped and not counted
                // as damaged.
                if (string.IsNullOrEmpty(name) || inner == null)
                    continue;

                damaged += VerifyFiles(inner, Path.Combine(directory, name), Path.Combine(relative, name));
            }

            return damaged;
        }

        // Null means "fine". The hash is the decisive check
        private static string? CheckFile(string path, string? size, string? hash)
        {
            try
            {
                // The checks run cheapest first: missing hash, missing file, wrong size, and only
                // then the full SHA-256 of the content.
                if (string.IsNullOrEmpty(hash))
                    return "no hash in the manifest";

                if (!File.Exists(path))
                    return "missing";

                // A size mismatch counts only when Size parses as a number; an absent or malformed
                // Size is skipped, and the hash decides.
                if (long.TryParse(size, out long declared) && new FileInfo(path).Length != declared)
                    return "size differs";

                using (FileStream stream = File.OpenRead(path))
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    // BitConverter produces "AB-CD-…"; removing the dashes leaves 64 hex
                    // characters, which are compared with the manifest hash ignoring case.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    return string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase) ? null : "content differs";
                }
            }
            catch (Exception ex)
            {
                // An unreadable file, for example one where access is denied, counts as damaged
                // instead of making the whole inspection fail.
                return "unreadable: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns true only on 200 OK. A 400 BadRequest means up to date, and any other status or
        /// a connection failure also returns false, with Status set to say why.
        /// </summary>
        public static bool NeedToUpdate(string projectPath, LocalState local, string project, string version)
        {
            string manifestPath = Path.Combine(projectPath, "manifest.xml");
            string url = HostUrl + "Download/NeedToUpdate";

            using HttpClient httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(30);

            using MultipartFormDataContent form = new MultipartFormDataContent();

            if (local?.Manifest != null)
            {
                form.Add(new ByteArrayContent(local.Manifest), "manifestFile", Path.GetFileName(manifestPath));
            }
            else
            {
                form.Add(new StringContent(string.Empty), "manifest", "manifest.xml");
            }

            form.Add(new StringContent(project), "project");
            form.Add(new StringContent(version), "version");

            HttpResponseMessage response;
            try
            {
                // Blocks the calling thread until the reply arrives or the 30-minute timeout
                // expires.
                response = httpClient.PostAsync(url, form).Result;
            }
            catch (Exception ex)
            {
                Logger.Write("NeedToUpdate failed, starting the installed version: " + InnerMessage(ex));
                ProjectModel.Status = "Could not check for updates.";
                return false;
            }

            // Disposes the response on every branch below.
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Logger.Write("NeedToUpdate: server has changes.");
                    return true;
                }
                else if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    Logger.Write("NeedToUpdate: up to date.");
                    ProjectModel.Status = "No need to update!";
                }
                else
                {
                    Logger.Write($"NeedToUpdate: server answered {(int)response.StatusCode} {response.StatusCode}.");
                    ProjectModel.Status = "Error: " + response.StatusCode;
                }

                return false;
            }
        }
    }
}
