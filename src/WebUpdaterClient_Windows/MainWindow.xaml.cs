/*
 * Drives the whole launcher cycle from a worker thread that the main window's constructor starts.
 * Update asks WebModel for the server version and inspects the local install. It downloads without
 * asking when nothing is installed, and otherwise asks the user when an update is needed. It then
 * waits for the installed program to close, applies the download, and prunes files the manifest
 * does not list. Last, it starts the manifest's main file and shuts the WPF application down
 * through the dispatcher. Status and Progress are static values that raise StaticPropertyChanged
 * on every set, so the window can bind to them while the worker thread changes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace WebUpdaterClient_Windows
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        
        public MainWindow()
        {
            InitializeComponent();
            // Window title and log file name both come from the same static project name, so one
            // launcher build serves exactly one project.
            Title = ProjectModel.Name;
            // Returns at once: the update runs on its own thread, and the constructor finishes so
            // the window can render.
            ProjectModel.UpdateThread();
        }
    }

    public class ProjectModel
    {
        #region Project Info
        /// <summary>
        /// Project name.
        /// </summary>
        public static string Name { get; } = "MS800LOGREADER";

        /// <summary>
        /// An empty value starts the program with no arguments; the log line in Launch trims the
        /// trailing space this leaves.
        /// </summary>
        public static string StartArgs { get; } = "";

        /// <summary>
        /// Путь установки проекта:
        /// <para> InstalPathType.ApplicationData             = Path.Combine(GetAppDataPath(), "JALVONOR_Equipment", Name) сохраняем папку проекта в папке аппдаты </para>
        /// <para> InstalPathType.ProjectDestination_SubFolder = Path.Combine(GetAppPath(), DestinationFolder) сохраняем папку проекта в папке исполняемого файла </para>
        /// <para> InstalPathType.ProjectDestination           = GetAppPath() сохраняем проект в папке исполняемого файла </para>
        /// </summary>
        public static InstalPathType PathType { get; } = InstalPathType.ProjectDestination_SubFolder;

        /// <summary>
        /// Очищать папку проекта перед обновлением?
        /// ВНИМАНИЕ!!! Все файлы не относящиеся к данному проекту в папке "[DestinationPath]" будут удалены.
        /// </summary>
        public static bool ClearRedundantFiles { get; } = true;

        /// <summary>
        /// Альтернативная папка назначения проекта
        /// </summary>
        public static string DestinationFolder { get; } = "logreader";
        #endregion
        #region Paths
        /// <summary>
        /// Evaluated once, when the type is first used. Example: with ProjectDestination_SubFolder
        /// and DestinationFolder "logreader", a launcher in C:\Tools installs into
        /// C:\Tools\logreader. The last fallback matches the ApplicationData branch, so an unknown
        /// PathType lands under local application data.
        /// </summary>
        private static string ProjectPath { get; } = PathType == InstalPathType.ApplicationData ? Path.Combine(GetAppDataPath(), "JALVONOR_Equipment", Name) :
                                                     PathType == InstalPathType.ProjectDestination_SubFolder ? Path.Combine(GetAppPath(), DestinationFolder) :
                                                     PathType == InstalPathType.ProjectDestination ? GetAppPath() : Path.Combine(GetAppDataPath(), "JALVONOR_Equipment", Name);

        /// <summary>
        /// The launcher's own executable. It is used for firewall rules, and CleanFiles keeps it so
        /// pruning never deletes the running launcher when it sits inside the project folder.
        /// </summary>
        private static string ApplicationPath => Process.GetCurrentProcess().MainModule.FileName;
        #endregion
        #region INotifyPropertyChanged implementation
        /// <summary>
        /// Static properties have no instance to carry INotifyPropertyChanged, so WPF's static
        /// binding convention is used: an event named StaticPropertyChanged, raised with a null
        /// sender.
        /// </summary>
        public static event EventHandler<System.ComponentModel.PropertyChangedEventArgs> StaticPropertyChanged;
        public static void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
        {
            StaticPropertyChanged?.Invoke(null, new System.ComponentModel.PropertyChangedEventArgs(prop));
        }
        #endregion
        #region Static fields
        private static string status = "Loading...";
        /// <summary>
        /// Set from the worker thread, often several times per run. Every set raises the event,
        /// even when the text is unchanged.
        /// </summary>
        public static string Status
        {
            get { return status; }
            set
            {
                status = value;
                OnPropertyChanged("Status");
            }
        }
        private static double progress = 0;
        public static double Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                OnPropertyChanged("Progress");
            }
        }
        #endregion
        /// <summary>
        /// True only while the try block of Update runs, and cleared in finally even when an
        /// exception escapes. UpdateThread reads it to refuse a second run.
        /// </summary>
        private static bool isUpdating = false;
        #region Main methods

        /// <summary>
        /// Runs the whole update, launches the application and closes the launcher.
        /// </summary>
        public static bool Update()
        {
            // Carries the reason the update failed into Launch, so that a later start failure can
            // show both problems in one dialog.
            string updateError = null;
            // Becomes true only when the download result reports Applied, and it alone lets
            // CleanFiles run.
            bool applied = false;

            try
            {
                isUpdating = true;
                Logger.Write($"Project {Name}, host {WebModel.HostUrl}, path type {PathType}, folder {ProjectPath}");
                Status = "Getting last version...";

                // A null version means the server could not be reached or read; the else branch
                // then reports connectionError, or a generic text when that is null too.
                Version serverVer = WebModel.GetLastVersion(Name, out string connectionError);

                if (serverVer != null)
                {
                    Status = "Last version: " + serverVer;

                    // The folder must exist before InspectLocal examines it and before the
                    // download writes into it.
                    if (!Directory.Exists(ProjectPath)) Directory.CreateDirectory(ProjectPath);

                    WebModel.LocalState local = WebModel.InspectLocal(ProjectPath);
                    Logger.Write($"Local: installed={local.Installed}, version={local.Version ?? "-"}, damaged={local.Damaged}");

                    bool doUpdate;
                    // Three cases. Not installed: download without asking. Installed but
                    // NeedToUpdate is true: ask the user. Otherwise: nothing to do, go straight to
                    // launching.
                    if (!local.Installed)
                    {
                        Status = "Project is not installed. Downloading...";
                        Logger.Write("Not installed, downloading without asking.");
                        doUpdate = true;
                    }
                    else if (WebModel.NeedToUpdate(ProjectPath, local, Name, serverVer.ToString()))
                    {
                        doUpdate = AskToDownload(local, serverVer);
                        Logger.Write(doUpdate ? "User accepted the download." : "User declined the download.");
                    }
                    else
                    {
                        doUpdate = false;
                    }

                    // The running application keeps its files open, so the update can only replace them once it has been closed.
                    if (doUpdate && local.Installed && !WaitForApplicationToClose(local))
                    {
                        Logger.Write("Update skipped: the application is still running.");
                        doUpdate = false;
                    }

                    if (doUpdate)
                    {
                        // The firewall rules are only checked when a download is actually going to
                        // happen. SetRules is called only when CheckRules returns false for the
                        // launcher's path.
                        if (!MS561Launcher.FirewallHelper.CheckRules(ApplicationPath))
                        {
                            MS561Launcher.FirewallHelper.SetRules(ApplicationPath);
                        }

                        // .Result blocks this worker thread, not the UI, until the async download
                        // finishes. An exception thrown inside it arrives wrapped in an
                        // AggregateException and ends up in the catch below.
                        WebModel.DownloadResult result = WebModel.SendManifestAndUpdateProjectAsync(ProjectPath, local, Name, serverVer.ToString()).Result;
                        applied = result.Applied;

                        // When nothing was installed, no dialog is shown here. Launch then finds
                        // no manifest and reports "not installed" together with this error.
                        if (result.Error != null)
                        {
                            updateError = result.Error;
                            Status = result.Error;

                            if (local.Installed)
                            {
                                // The application is still installed and was not changed, so start it on the same terms as always.
                                ShowMessage("Update failed",
                                    "The update could not be completed:\n\n" + result.Error + "\n\nThe installed version will be started.",
                                    MessageBoxImage.Warning);
                            }
                        }
                    }
                }
                else
                {
                    // The same message goes to the status line and to Launch, which shows it only
                    // if starting the program also fails.
                    updateError = connectionError ?? "Could not connect to the update server.";
                    Status = updateError;
                }
            }
            catch (Exception ex)
            {
                // Even after an exception the method carries on to cleanup and launch, so an
                // existing install is still started.
                updateError = "Update failed: " + ex.Message;
                Logger.Write("Update failed", ex);
                ShowMessage("Update failed", updateError, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared before cleanup and launch, so UpdateThread treats the run as finished
                // from this point on.
                isUpdating = false;
            }

            // Only a complete update may remove files: if one download failed, the manifest on disk is still the old one.
            if (applied && ClearRedundantFiles)
            {
                try
                {
                    CleanFiles(ProjectPath);
                }
                catch (Exception ex)
                {
                    Logger.Write("Cleanup failed", ex);
                }
            }

            // Blocks the worker thread for 1.5 s in total, with the status text changing halfway.
            Thread.Sleep(1000);
            Status = "Launching application...";
            Thread.Sleep(500);

            // Runs whether or not the update succeeded. On failure Launch shows its own dialog
            // before the launcher closes.
            Launch(updateError);

            try
            {
                // Application.Shutdown has to run on the UI thread, so it is marshalled there
                // through the dispatcher from this worker thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Application.Current.Shutdown();
                }));
            }
            catch (Exception ex)
            {
                Logger.Write("Could not close the launcher", ex);
            }

            // Always returns false; UpdateThread discards the value.
            return false;
        }

        /// <summary>
        /// Starts the installed project.
        /// Failures are shown here; otherwise the window would close and the user would be left with no explanation.
        /// </summary>
        private static void Launch(string updateError)
        {
            // The manifest's presence is the test for "installed": without it there is no record
            // of which file to start.
            string manifestPath = Path.Combine(ProjectPath, "manifest.xml");

            string launchError = null;
            string mainFile = null;

            if (!File.Exists(manifestPath))
            {
                launchError = "The project is not installed.";
            }
            else
            {
                try
                {
                    // A manifest that cannot be parsed is logged here and leaves mainFile null, so
                    // the user sees the damaged-manifest message instead of an exception.
                    mainFile = GetMainFile(manifestPath);
                }
                catch (Exception ex)
                {
                    Logger.Write("Could not read the main file from the manifest", ex);
                }

                if (string.IsNullOrWhiteSpace(mainFile))
                {
                    launchError = "The project manifest is damaged: it does not say which file to start.";
                }
                else
                {
                    // The manifest holds a path relative to the project folder; Path.Combine would
                    // return the entry unchanged if it were absolute.
                    mainFile = Path.Combine(ProjectPath, mainFile);
                    if (!File.Exists(mainFile)) launchError = "The file to start was not found:\n" + mainFile;
                }
            }

            if (launchError == null)
            {
                try
                {
                    // Shell execute with the working directory set to the executable's own folder,
                    // so relative paths inside the started program resolve there rather than in
                    // the launcher's folder.
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = mainFile,
                        Arguments = StartArgs,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(mainFile)
                    };
                    Process.Start(startInfo);
                    Logger.Write(("Started " + mainFile + " " + StartArgs).TrimEnd());
                    // A successful start returns here, so the error dialog below is reached only
                    // on failure.
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Write("Could not start " + mainFile, ex);
                    launchError = "Could not start " + Path.GetFileName(mainFile) + ": " + ex.Message;
                }
            }

            if (updateError != null)
            {
                // Example: a missing executable plus a failed download gives one dialog that names
                // the missing file first and the download error after it.
                launchError = launchError + "\n\nThe update did not complete either:\n" + updateError;
            }

            // Newlines are replaced so the log entry stays on one line.
            Logger.Write("Launch failed: " + launchError.Replace("\n", " "));
            ShowMessage("Could not start the application", launchError, MessageBoxImage.Error);
        }

        /// <summary>
        /// The project's own executable, taken from the manifest rather than guessed from the project name.
        /// </summary>
        private static bool WaitForApplicationToClose(WebModel.LocalState local)
        {
            // With no main file recorded in the local state there is nothing to wait for, so the
            // update may go ahead.
            if (string.IsNullOrWhiteSpace(local.MainFile)) return true;

            // Expands the relative manifest entry to a full path, which IsRunning compares against
            // the paths of running processes.
            string exe = Path.GetFullPath(Path.Combine(ProjectPath, local.MainFile));

            // Re-checks after every OK, so the dialog keeps returning until the process is really
            // gone. Cancel returns false, and Update then skips the download and starts the
            // installed version.
            while (IsRunning(exe))
            {
                Logger.Write(exe + " is running, asking the user to close it.");
                MessageBoxResult answer = MessageBox.Show(
                    Path.GetFileName(exe) + " is running. It has to be closed before the update.\n\n" +
                    "Close it and press OK to continue, or press Cancel to start without updating.",
                    "Application is running",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                if (answer != MessageBoxResult.OK) return false;
            }

            return true;
        }

        private static bool IsRunning(string exePath)
        {
            string wanted = NormalizePath(exePath);
            // Processes are first found by file name without extension, for example "app" for
            // app.exe. A full-path compare then makes sure a program of the same name in another
            // folder is not counted.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
            {
                // Each Process object from the lookup is disposed once it has been checked.
                using (p)
                {
                    try
                    {
                        if (string.Equals(NormalizePath(p.MainModule.FileName), wanted, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        // No access to the image path (another session or elevation): assume it is ours.
                        return true;
                    }
                }
            }
            return false;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint bufferSize);

        /// <summary>
        /// Expands 8.3 short names (PROGRA~1) so two spellings of the same folder compare equal,
        /// and resolves relative segments. Falls back to the input when the path does not exist.
        /// </summary>
        private static string NormalizePath(string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                // GetLongPathName returns the characters copied on success, the required size
                // including the terminator when the buffer is too small, and 0 on failure.
                // Example: a 1500-character path against a 1024 buffer returns 1500; the capacity
                // is grown and the call repeated.
                StringBuilder sb = new StringBuilder(1024);
                uint len = GetLongPathName(full, sb, (uint)sb.Capacity);
                if (len > sb.Capacity)
                {
                    sb.Capacity = (int)len;
                    len = GetLongPathName(full, sb, (uint)sb.Capacity);
                }
                // Zero, for example for a path that does not exist, falls back to the GetFullPath
                // result, so relative segments are still resolved.
                return len > 0 ? sb.ToString() : full;
            }
            catch
            {
                return path;
            }
        }

        private static void ShowMessage(string caption, string text, MessageBoxImage icon)
        {
            // Every dialog ends with the log file's path, so the user can find the details that
            // were logged.
            MessageBox.Show(text + "\n\nDetails are in the log:\n" + Logger.FilePath, caption, MessageBoxButton.OK, icon);
        }

        private static bool AskToDownload(WebModel.LocalState local, Version serverVersion)
        {
            // Example: local "1.2.0" against server 1.2.0 parses and compares equal. A local value
            // such as "beta" fails to parse and is compared as text with "1.2.0", so it counts as
            // changed.
            bool versionChanged = !IsSameVersion(local.Version, serverVersion);
            // The deletion warning is added only when ClearRedundantFiles is on, matching whether
            // CleanFiles will run after a complete update.
            string files = ClearRedundantFiles
                ? "\n\nATTENTION: All files not related to this project in the \"" + Path.GetFileName(ProjectPath) + "\" folder will be deleted."
                : string.Empty;

            string text;
            string caption;
            MessageBoxImage icon;

            // Three wordings. A new version, with a note when files are also damaged; the same
            // version with damaged files, shown as a warning; or the same version with unchanged
            // local files but changed server files.
            if (versionChanged)
            {
                text = $"A new version is available: {serverVersion}" +
                       (string.IsNullOrEmpty(local.Version) ? "." : " (installed: " + local.Version + ").");
                if (local.Damaged > 0) text += $"\n\nSome installed files are missing or damaged ({local.Damaged}). The update will restore them.";
                text += files + "\n\nUpdate?";
                caption = "Update available";
                icon = MessageBoxImage.Question;
            }
            else if (local.Damaged > 0)
            {
                text = $"Project files are missing or damaged ({local.Damaged}).\n\n" +
                       "The application may not work correctly until they are restored." + files + "\n\nDownload the missing files?";
                caption = "Project files damaged";
                icon = MessageBoxImage.Warning;
            }
            else
            {
                text = "The project files on the server have changed." + files + "\n\nUpdate?";
                caption = "Update available";
                icon = MessageBoxImage.Question;
            }

            return MessageBox.Show(text, caption, MessageBoxButton.YesNo, icon) == MessageBoxResult.Yes;
        }

        private static bool IsSameVersion(string local, Version server)
        {
            // No server version can never match, so the prompt treats it as changed.
            if (server == null) return false;
            if (Version.TryParse(local, out Version parsed)) return parsed.Equals(server);
            return string.Equals(local, server.ToString(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Deletes everything in the project folder that is not part of the project itself.
        /// Only called after a complete update, so the manifest on disk is the current one.
        /// </summary>
        private static void CleanFiles(string projectPath)
        {
            try
            {
                string manifestPath = Path.Combine(projectPath, "manifest.xml");
                XDocument manifest = XDocument.Load(manifestPath);

                // Keys are paths relative to the project folder, including subfolder prefixes
                // built from Directory elements. manifest.xml is added so the manifest itself
                // survives.
                Dictionary<string, string> files = GetFilesFromManifest(manifest);
                files.Add("manifest.xml", "");

                List<string> wanted = new List<string>();
                foreach (var file in files)
                {
                    wanted.Add(Path.Combine(projectPath, file.Key));
                }
                // Keeps the launcher itself, which is inside the project folder when PathType is
                // ProjectDestination.
                wanted.Add(ApplicationPath);

                // Both sides go through NormalizePath and compare case-insensitively, so
                // C:\PROGRA~1\x and C:\Program Files\X count as the same file.
                HashSet<string> keep = new HashSet<string>(wanted.Select(NormalizePath), StringComparer.OrdinalIgnoreCase);

                int removed = 0;
                // Walks every subfolder, so stray files at any depth are candidates for deletion.
                foreach (string file in Directory.GetFiles(projectPath, "*", SearchOption.AllDirectories))
                {
                    // Names collide on case and on 8.3 short form; compare the full normalized path.
                    if (keep.Contains(NormalizePath(file))) continue;

                    try
                    {
                        File.Delete(file);
                        Logger.Write("Cleanup deleted: " + file);
                        removed++;
                    }
                    catch (Exception ex)
                    {
                        // Do not scare the user: the update itself is already installed, only housekeeping failed.
                        Logger.Write("Cleanup could not delete " + file + ": " + ex.Message);
                    }
                }

                Logger.Write($"Cleanup finished: {removed} files deleted.");

                // Leftover folders from previous versions, deepest first, so a parent is empty once
                // its empty subfolders are gone.
                foreach (string dir in Directory.GetDirectories(projectPath, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
                {
                    // Only folders that are already empty are removed. Sorting by path length puts
                    // every child before its parent, since a child's path is always longer.
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing or unreadable manifest, stops pruning quietly;
                // files already deleted stay deleted.
                Logger.Write("Cleanup stopped", ex);
            }
        }

        private static Dictionary<string, string> GetFilesFromManifest(XDocument manifest)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            // Top-level entries come from Root/Files/File. A repeated Name overwrites through the
            // indexer instead of throwing.
            foreach (XElement file in manifest.Root.Element("Files").Elements("File"))
            {
                string name = (string)file.Attribute("Name");
                string hash = (string)file.Attribute("Hash");
                files[name] = hash;
            }

            foreach (XElement directory in manifest.Root.Element("Files").Elements("Directory"))
            {
                // Each top-level Directory starts the relative path with its own Name, for example
                // "data".
                AddFilesFromDirectory(directory, files, directory.Attribute("Name").Value);
            }
            return files;
        }

        /// <summary>
        /// Recursion mirrors the manifest. A Directory's children sit inside its own Files element,
        /// and each nested Directory appends its name. Example: data, then plugins, then a.dll
        /// gives the key data\plugins\a.dll.
        /// </summary>
        private static void AddFilesFromDirectory(XElement directory, Dictionary<string, string> files, string path)
        {
            XElement filesElement = directory.Element("Files");
            // A Directory with no Files element adds nothing and ends this branch of the
            // recursion.
            if (filesElement == null) return;

            foreach (XElement file in filesElement.Elements("File"))
            {
                string name = Path.Combine(path, (string)file.Attribute("Name"));
                string hash = (string)file.Attribute("Hash");
                files[name] = hash;
            }

            foreach (XElement subDir in filesElement.Elements("Directory"))
            {
                AddFilesFromDirectory(subDir, files, Path.Combine(path, subDir.Attribute("Name").Value));
            }
        }
        #endregion
        #region Main thread
        public static void UpdateThread()
        {
            // The window constructor is the only caller, so in practice this runs once.
            if (isUpdating)
            {
                MessageBox.Show("Updating in progress. Please, wait!");
            }
            else
            {
                // A new Thread is a foreground thread by default, so the process stays alive until
                // Update finishes, even if the window is closed first.
                Thread t = new Thread(() => Update());
                t.Start();
            }
        }
        #endregion

        #region Paths

        /// <summary>
        /// Get the folder that the current executable is in.
        /// </summary>
        private static string GetAppPath()
        {
            // BaseDirectory ends with a separator; trimming it gives the folder form that
            // ProjectPath and Path.Combine expect.
            return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Get the folder that holds application data without admin rights.
        /// </summary>
        private static string GetAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// Get the Program Files folder where the application is installed.
        /// </summary>
        private static string GetProgramFilesPath()
        {
            // On a 64-bit OS this returns the 32-bit Program Files folder.
            if (Environment.Is64BitOperatingSystem)
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            }
            else
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            }
        }
        #endregion
        #region XML process methods
        public static string GetMainFile(string xmlFilePath)
        {
            XDocument manifest = XDocument.Load(xmlFilePath);

            // A missing MainFile element returns null instead of throwing, and Launch reports that
            // as a damaged manifest.
            return manifest.Root.Element("MainFile")?.Value;
        }
        #endregion
    }
}
