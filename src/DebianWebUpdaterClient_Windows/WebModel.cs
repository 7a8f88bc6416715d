/*
 * Talks to the update server over HTTP: it reads the newest published version, asks whether the
 * local install matches that version, and downloads and unpacks the update package into the
 * project folder. The server address comes from the UPDATE_HOST environment variable when it is
 * set. NeedToUpdate and SendManifestAndUpdateProjectAsync send the same multipart form: the local
 * manifest.xml or an empty placeholder part, the project name and the version string. Both report
 * progress by writing ProjectModel.Status. Each method creates its own HttpClient per call.
 */
using System.Net.Http.Headers;
using System.IO;
using System.Net.Http;
using System.IO.Compression;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DebianWebUpdaterClient_Windows
{
    public class WebModel
    {
        /// <summary>
        /// Read on every access, so URLs follow the current environment value; the base address
        /// must end with a slash, because endpoint paths are appended directly.
        /// </summary>
        public static string Host => Environment.GetEnvironmentVariable("UPDATE_HOST") ?? "http://update.example/DebianUpdater/";

        /// <summary>
        /// Makes up to three GET requests with a ten second timeout each and a one second pause
        /// after each failure, so it can block about 33 seconds before returning null. The body
        /// must be a version string such as 1.4.2; text the Version constructor rejects counts as a
        /// failed attempt.
        /// </summary>
        public static Version GetLastVersion(string project)
        {
            string url = $"{Host}Download/GetLastVersion?project={Uri.EscapeDataString(project)}";
            using var client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };

            Console.WriteLine("Читання версії з серверу...");
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    string str_versions = client.GetStringAsync(url).Result;
                    Version vers = new Version(str_versions);
                    Console.WriteLine($"Остання наявна версія - {str_versions}");
                    return vers;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: При читанні сталась помилка, поторна спроба #" + (i + 1));
                    Console.WriteLine(ex.Message);
                    Thread.Sleep(1000);
                }
            }
            return null;
        }
        /// <summary>
        /// Posts the manifest form to LoadProject. When the reply is a zip archive, it streams it
        /// to publish.zip in the project folder, extracts every entry over the existing files and
        /// deletes the archive. It returns false only for a non-success HTTP status; network, file
        /// and archive errors propagate as exceptions to the caller.
        /// </summary>
        public static async Task<bool> SendManifestAndUpdateProjectAsync(string projectPath, string project, string version)
        {
            string manifestPath = Path.Combine(projectPath, "manifest.xml");
            string url = Host + "Download/LoadProject";
            using var httpClient = new HttpClient();
            // The long timeout has to cover the server building the package as well as the whole
            // download.
            httpClient.Timeout = TimeSpan.FromMinutes(30);

            using var form = new MultipartFormDataContent();

            //Передача manifest.xml
            ProjectModel.Status = "Reading local manifest...";
            if (File.Exists(manifestPath))
            {
                byte[] manifestBytes = File.ReadAllBytes(manifestPath);
                form.Add(new ByteArrayContent(manifestBytes), "manifestFile", Path.GetFileName(manifestPath));
            }
            else //если локальный файл не найден, сообщим серверу, что нужно передать все файлы
            {
                // When no local manifest exists, an empty part named manifest is sent in place of
                // the manifestFile part.
                form.Add(new StringContent(string.Empty), "manifest", "manifest.xml");
            }
            form.Add(new StringContent(project), "project");
            form.Add(new StringContent(version), "version");

            //Передача файлов
            ProjectModel.Status = "Generating update package on server...";

            // ResponseHeadersRead returns as soon as the headers arrive, so the archive body is
            // read as a stream below rather than buffered in memory first.
            using var response = await httpClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = form
            }, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode)
            {
                ProjectModel.Status = $"Error: {response.StatusCode}";
                return false;
            }
            if (response.Content.Headers.ContentType?.MediaType == "application/zip")
            {
                // Выводим сообщение о начале загрузки
                ProjectModel.Status = "Downloading new version. Please wait...";

                string archivePath = Path.Combine(projectPath, "publish.zip");

                if (File.Exists(archivePath)) File.Delete(archivePath);

                var contentLength = response.Content.Headers.ContentLength; // общий размер (может быть null)

                using (var responseStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(archivePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    var buffer = new byte[8192];
                    long totalRead = 0;
                    int read;

                    while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        totalRead += read;

                        // A percentage is shown only when the server sent a positive
                        // Content-Length: for example, 819,200 bytes read of 4,096,000 shows
                        // 20.00%. Without it, the status shows megabytes so far, and 1,572,864
                        // bytes reads 1.50 MB.
                        if (contentLength.HasValue && contentLength.Value > 0)
                        {
                            double progress = (double)totalRead / contentLength.Value * 100.0;
                            ProjectModel.Progress = progress;
                            ProjectModel.Status = $"Downloading new version. Please wait... {progress:F2}%";
                        }
                        else
                        {
                            ProjectModel.Status = $"Downloading new version. Please wait... {(totalRead / 1024.0 / 1024.0):F2} MB";
                        }
                    }
                }
                ProjectModel.Status = "Extracting files...";

                string extractRoot = Path.GetFullPath(projectPath);
                // The trailing separator keeps the prefix check below exact; without it, a root of
                // C:\App\logreader would also accept C:\App\logreader2\x.dll.
                if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    extractRoot += Path.DirectorySeparatorChar;

                using (var archive = ZipFile.OpenRead(archivePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // GetFullPath resolves .. segments, so an entry named ../x.dll under
                        // C:\App\logreader\ becomes C:\App\x.dll, fails the check and aborts
                        // extraction with InvalidDataException; entries already written stay on
                        // disk.
                        string destinationPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FullName));
                        if (!destinationPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException($"Archive entry is outside the project folder: {entry.FullName}");

                        // Если путь содержит подкаталоги, создаём их
                        if (string.IsNullOrEmpty(entry.Name)) // если запись — каталог
                        {
                            // In a zip archive, directory entries have an empty Name because their
                            // FullName ends with a slash.
                            Directory.CreateDirectory(destinationPath);
                        }
                        else
                        {
                            // Убедимся, что каталоги созданы
                            string dir = Path.GetDirectoryName(destinationPath);
                            // The parent folder is created before each file, so file entries work
                            // even when no directory entry precedes them.
                            if (!string.IsNullOrEmpty(dir))
                                Directory.CreateDirectory(dir);

                            // Файлы заменим в любом случае
                            entry.ExtractToFile(destinationPath, overwrite: true);
                        }
                    }
                }
                // Удалим временный zip-архив
                File.Delete(archivePath);
                ProjectModel.Status = "Archive successfully extracted and files updated.";
                return true;
            }
            else
            {
                //что-то не то с сервером - не целевой сервер отвечает
                ProjectModel.Status = await response.Content.ReadAsStringAsync();
                // A successful response that is not a zip still counts as done: its body becomes
                // the status text, and Update treats it as updated, which lets cleanup run against
                // the local manifest as it stands.
                return true;
            }
        }
        /// <summary>
        /// Maps the server's answer to a bool: 200 OK means update, 400 Bad Request means already
        /// current, and any other status or a failed request means no update. Failures show a
        /// message box, and other 2xx codes return false without changing the status.
        /// </summary>
        public static bool NeedToUpdate(string projectPath, string project, string version)
        {
            // Locate manifest.xml in install path root
            var manifestPath = Path.Combine(projectPath, "manifest.xml");

            string url = Host + "Download/NeedToUpdate";
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromMinutes(30);

            using var form = new MultipartFormDataContent();
            ProjectModel.Status = "Reading local manifest...";
            if (File.Exists(manifestPath))
            {
                var fs = new FileStream(manifestPath, FileMode.Open, FileAccess.Read);
                var streamContent = new StreamContent(fs);

                form.Add(streamContent, "manifestFile", Path.GetFileName(manifestPath));
            }
            else
            {
                form.Add(new StringContent(string.Empty), "manifest", "manifest.xml");
            }
            form.Add(new StringContent(project), "project");
            form.Add(new StringContent(version), "version");

            // Send POST request
            HttpResponseMessage response;
            try
            {
                // Blocking on .Result wraps request failures such as timeouts in
                // AggregateException, so that catch is the one normally hit; all three catches
                // show the message and return false.
                response = httpClient.PostAsync(url, form).Result;
            }
            catch (AggregateException ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
            catch (System.Net.WebException ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }

            if (response.IsSuccessStatusCode)
            {
                //проверим код ответа HTTP
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    //обновление необходимо
                    return true;
                }
            }
            else
            {
                if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                { ProjectModel.Status = "No need to update!"; }
                else
                { ProjectModel.Status = $"Error: {response.StatusCode}"; }

                //ошибка
                return false;
            }
            return false;
        }
    }
}
