/*
 * Drives the launcher: on a worker thread it asks the update server for the newest version, asks
 * whether the local copy needs updating, downloads and unpacks a new package after the user
 * confirms, prunes files the manifest does not list, starts the project's main program and then
 * shuts the launcher down. The install folder comes from the fixed parameters at the top. The
 * local manifest.xml in that folder is what the server compares against, and it also decides
 * cleanup and which program is launched. Status and Progress are static values raised through
 * StaticPropertyChanged, so the window can bind to them while the worker thread writes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace DebianWebUpdaterClient_Windows
{
    /// <summary>
    /// Chooses where ProjectPath points; Custom has no branch of its own and falls through to the
    /// same per-user local application data location as ApplicationData.
    /// </summary>
    public enum InstalPathType
    {
        ProjectDestination_Root,
        ProjectDestination_SubFolder,
        ApplicationData,
        Custom
    }
    public class ProjectModel
    {
#nullable enable
        // ======= Параметры =======
        public static string Name { get; } = "MS800LOGREADER";          //Имя проекта
        public static string StartArgs { get; } = "-key 12345";         //Аргументы для запуска
        public static InstalPathType PathType { get; } = InstalPathType.ProjectDestination_SubFolder; //Тип пути для установки
        /// <summary>
        /// Cleanup runs only when an update actually completed in this run, not on every start.
        /// </summary>
        public static bool ClearRedundantFiles { get; } = true;         //Очищать лишние файлы в папке проекта
        /// <summary>
        /// Used only for ProjectDestination_SubFolder; with the entry assembly in C:\Tools the
        /// project folder becomes C:\Tools\logreader. These parameters must stay declared above
        /// ProjectPath, because static initializers run in text order and ProjectPath reads them
        /// once, when the class is first used.
        /// </summary>
        public static string DestinationFolder { get; } = "logreader";  //Папка установки в пути (только для типа ProjectDestination_SubFolder)
        //======= /Параметры =======

        private static string ApplicationPath => Assembly.GetExecutingAssembly().Location;
        // Путь к папке проекта
        private static string ProjectPath { get; } = PathType == InstalPathType.ApplicationData       ?
                                                    Path.Combine(GetAppDataPath(), "ExampleVendor", Name)                               : //AppData
                                                    PathType == InstalPathType.ProjectDestination_SubFolder                             ?
                                                    Path.Combine(GetAppPath(), DestinationFolder)                                       : //Подапка
                                                    PathType == InstalPathType.ProjectDestination_Root                                  ?
                                                    GetAppPath()                                                                        : //Корневая
                                                    Path.Combine(GetAppDataPath(), "ExampleVendor", Name);                                //По умолчанию

        /// <summary>
        /// Each set raises StaticPropertyChanged with the property name supplied by
        /// CallerMemberName; the setters are called from the update thread, not the UI thread.
        /// </summary>
        public static string Status { get => status; set { status = value; OnPropertyChanged(); } }
        private static string status = "Loading...";
        public static double Progress { get => progress; set { progress = value; OnPropertyChanged(); } }
        private static double progress = 0;
        /// <summary>
        /// Set while Update runs so that UpdateThread refuses a second start; it is cleared at the
        /// end of Update's first try block.
        /// </summary>
        private static bool isUpdating = false;

        /// <summary>
        /// Runs the whole update-and-launch sequence synchronously, blocking on network calls,
        /// showing MessageBox dialogs and ending with application shutdown, so it runs on the
        /// worker thread started by UpdateThread. The stages sit in separate try blocks so that a
        /// failed update or cleanup still reaches the launch and shutdown steps.
        /// </summary>
        public static bool Update()
        {
            bool updated = false; // Лишние файлы удаляются только после обновления
            try
            {
                isUpdating = true;
                Status = "Getting last version...";
                // Null means all three attempts in GetLastVersion failed; the update is skipped
                // and whatever is installed is launched.
                var lastVersion = WebModel.GetLastVersion(Name);

                if (lastVersion != null)
                {
                    Status = $"Last version: {lastVersion}";
                    // The folder must exist before the download writes into it; on first install
                    // it is created empty, so NeedToUpdate finds no manifest and sends the empty
                    // placeholder field instead.
                    if (!Directory.Exists(ProjectPath))
                        Directory.CreateDirectory(ProjectPath);
                    // Проверяем, нужно ли обновление
                    if (WebModel.NeedToUpdate(ProjectPath, Name, lastVersion.ToString()))
                    {
                        //Проверим права доступа доступ для отправки запросов веб-серверу
                        if (!MS561Launcher.FirewallHelper.CheckRules(ApplicationPath))
                        { MS561Launcher.FirewallHelper.SetRules(ApplicationPath); }


                        // Declining leaves updated false, so the installed version is launched
                        // unchanged and nothing is cleaned.
                        var result = MessageBox.Show($"A new version is available.\n\nATTENTION: All files not related to this project in the \"{Path.GetFileName(ProjectPath)}\" folder will be deleted." +
                            $"\n\nUpdate?", "Question", MessageBoxButton.YesNo, MessageBoxImage.Question);
                        if (result == MessageBoxResult.Yes)
                        { //Полное обновление
                            // .Result blocks this worker thread until download and extraction
                            // finish; exceptions arrive wrapped in an AggregateException and are
                            // handled by the catch below.
                            updated = WebModel.SendManifestAndUpdateProjectAsync(ProjectPath, Name, lastVersion.ToString()).Result;
                            if (!updated)
                            { Status = "Could not connect to server!"; }
                        }
                    }
                }
                else { Status = "Could not connect to server!"; }
                isUpdating = false;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            try
            {
                if (ClearRedundantFiles && updated) CleanFiles(ProjectPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }


            try
            {
                // The pauses keep the last status message on screen before it is replaced and
                // before the launcher closes.
                Thread.Sleep(1000);
                Status = "Launching application...";
                Thread.Sleep(500 );

                //Запустим основную программу проекта
                var manifestPath = Path.Combine(ProjectPath, "manifest.xml");

                try 
                {
                    // If the manifest is missing, unreadable or has no MainFile element, this
                    // throws, and the inner catch shows the generic launch error instead of the
                    // exception text.
                    string appPath = Path.Combine(ProjectPath, GetMainFile(manifestPath));

                    // UseShellExecute lets the shell open the path, and the working directory is
                    // the program's own folder, so relative paths used by that program resolve
                    // there.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = appPath,
                        Arguments = StartArgs, // <- сюда передавай параметры
                        UseShellExecute = true, // обязательно
                        WorkingDirectory = Path.GetDirectoryName(appPath)
                    });
                }
                catch { MessageBox.Show("Error by launching application!", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            try
            {
                // Закрываем лаунчер
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Update runs off the UI thread, so shutdown is marshalled to the
                    // application's dispatcher, and Invoke waits until it has run; this happens
                    // even when launching failed.
                    Application.Current.Shutdown();
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return false;
        }
        /// <summary>
        /// Deletes every file under the project folder that the manifest does not list, except
        /// manifest.xml and the launcher's own assembly, then removes directories left empty. Any
        /// exception, including a missing or malformed manifest, is swallowed and ends the cleanup
        /// part way through.
        /// </summary>
        private static void CleanFiles(string projectPath)
        {
            try
            {
                // Читаем манифест
                var manifest = XDocument.Load(Path.Combine(projectPath, "manifest.xml"));
                // Словарь: относительные пути файлов -> хэши
                var projectFiles = GetFilesFromManifest(manifest);
                // Add throws if the manifest already lists a root file keyed exactly manifest.xml;
                // the outer catch then swallows that, and no cleanup happens.
                projectFiles.Add("manifest.xml", ""); //добавим манифест

                // Формируем полные пути файлов проекта в папке
                List<string> projectFilesInDirectory = new List<string>();
                foreach (var file in projectFiles)
                    projectFilesInDirectory.Add(Path.Combine(projectPath, file.Key));

                // Добавляем путь исполняемого файла лаунчера (он будет в этой же папке)
                projectFilesInDirectory.Add(ApplicationPath);

                // Нормализуем пути, чтобы избежать проблем с регистром и разделителями
                var allowedSet = new HashSet<string>(projectFilesInDirectory.Select(Path.GetFullPath));

                // Удаляем все файлы, которых нет в списке
                var existingFiles = Directory.GetFiles(projectPath, "*", SearchOption.AllDirectories);
                foreach (var file in existingFiles)
                {
                    // Both sides go through Path.GetFullPath, so a manifest key written lib/a.dll
                    // and a disk path with backslashes compare equal; the HashSet uses the default
                    // ordinal comparison, so letter case must still match.
                    if (!allowedSet.Contains(Path.GetFullPath(file)))
                    {
                        File.Delete(file);
                    }
                }

                // Удаляем папки без файлов, сначала вложенные
                var directories = Directory.GetDirectories(projectPath, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length);
                // Sorting by length puts every subdirectory before its parent, because a child
                // path is always longer, so a parent emptied by removing its children is removed
                // in the same pass.
                foreach (var dir in directories)
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Flattens the manifest tree into relative-path to hash pairs: root Files/File elements
        /// give bare names, and each Directory element is walked recursively with its Name
        /// prefixed. A repeated path keeps the last hash seen. The root must contain a Files
        /// element, otherwise this throws.
        /// </summary>
        private static Dictionary<string, string> GetFilesFromManifest(XDocument manifest)
        {
            var files = new Dictionary<string, string>();

            // Получаем файлы из корневой папки
            var rootFiles = manifest.Root.Element("Files").Elements("File");
            foreach (var file in rootFiles)
            {
                string name = (string)file.Attribute("Name");
                string hash = (string)file.Attribute("Hash");
                files[name] = hash;
            }

            // Рекурсивный обход вложенных папок
            var rootDirs = manifest.Root.Element("Files").Elements("Directory");
            foreach (var dir in rootDirs)
            {
                // Example: a Directory named lib holding File a.dll and a nested Directory x
                // holding b.dll yields the keys lib\a.dll and lib\x\b.dll.
                AddFilesFromDirectory(dir, files, dir.Attribute("Name").Value);
            }

            return files;
        }
        private static void AddFilesFromDirectory(XElement directory, Dictionary<string, string> files, string path)
        {
            var filesElement = directory.Element("Files");
            // A Directory element without a Files child contributes nothing; nested directories
            // are looked for only inside that Files element.
            if (filesElement == null) return;
            // Файлы в текущей папке
            var currentFiles = filesElement.Elements("File");
            foreach (var file in currentFiles)
            {
                string fileName = Path.Combine(path, (string)file.Attribute("Name"));
                string hash = (string)file.Attribute("Hash");
                files[fileName] = hash;
            }

            // Вложенные папки
            var subDirs = filesElement.Elements("Directory");
            foreach (var subDir in subDirs)
            {
                AddFilesFromDirectory(subDir, files, Path.Combine(path, subDir.Attribute("Name").Value));
            }
        }
        /// <summary>
        /// Starts Update on a new thread so the window stays responsive; a call made while
        /// isUpdating is set only shows a wait message.
        /// </summary>
        public static void UpdateThread()
        {
            if (isUpdating)
            {
                MessageBox.Show("Updating in progress. Please, wait!");
                return;
            }
            // Создаем новый поток-обновитель
            Thread updateThread = new Thread(() =>
            {
                Update();
            });

            // Запускаем поток-обновитель
            updateThread.Start();
        }

        //------- Методы общего назначения -------
        private static string GetAppPath() => Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        private static string GetAppDataPath() => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// On a 64-bit system this returns the 32-bit Program Files folder, otherwise the regular
        /// Program Files folder.
        /// </summary>
        private static string GetProgramFilesPath()
        {
            if (Environment.Is64BitOperatingSystem)
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            else
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }



        /// <summary>
        /// Reads the program to launch from the MainFile element directly under the manifest root
        /// and returns null when that element is absent; a missing or malformed file makes
        /// XDocument.Load throw.
        /// </summary>
        public static string GetMainFile(string xmlFilePath)
        {
            // Загружаем XML-файл
            XDocument doc = XDocument.Load(xmlFilePath);

            // Находим элемент MainFile внутри корневого элемента
            return doc.Root.Element("MainFile")?.Value;
        }
        /// <summary>
        /// A static event with this name and signature is the pattern WPF data binding uses to
        /// observe static properties such as Status and Progress.
        /// </summary>
        public static event EventHandler<PropertyChangedEventArgs>? StaticPropertyChanged;
        public static void OnPropertyChanged([CallerMemberName] string prop = "") => StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(prop));
#nullable disable
    }
}
