using System;
using System.IO;

namespace WebUpdaterClient_Windows
{
    /// <summary>
    /// Writes what the launcher does to a log file, so a failed update can be diagnosed afterwards.
    /// The launcher has no console once published, so a plain log file is the only place the details go.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Built lazily on first use; the log name depends on the project name, so each project
        /// writes its own log.
        /// </summary>
        private static string filePath;
        private static readonly object Sync = new object();
        /// <summary>
        /// When the log reaches this size it becomes the .old.log file and a new log starts, so at
        /// most about two files are kept.
        /// </summary>
        private const long MaxSize = 1024L * 1024; // 1 MB, keep the previous file when exceeded

        public static string FilePath
        {
            get
            {
                if (filePath == null)
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "JALVONOR_Equipment", "Launcher");
                    filePath = Path.Combine(dir, ProjectModel.Name + ".log");
                }
                return filePath;
            }
        }

        public static void Write(string message)
        {
            try
            {
                // The update runs on a worker thread while the UI thread may also log; the lock
                // keeps lines whole and keeps rotation from racing an append.
                lock (Sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    // Rotation happens before the append, so the line that crosses the limit still
                    // goes to the old file and the next line starts the new one.
                    Rotate();
                    File.AppendAllText(FilePath,
                                       $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}",
                                       System.Text.Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never break the launcher.
            }
        }

        public static void Write(string message, Exception ex)
        {
            Write($"{message}: {ex}");
        }

        private static void Rotate()
        {
            FileInfo fi = new FileInfo(FilePath);
            if (!fi.Exists || fi.Length < MaxSize) return;
            string backup = Path.Combine(fi.DirectoryName, Path.GetFileNameWithoutExtension(FilePath) + ".old.log");
            // File.Move does not overwrite here, so the previous backup is removed first.
            if (File.Exists(backup)) File.Delete(backup);
            File.Move(FilePath, backup);
        }
    }
}
