/*
 * Starts the launcher, logs the executable and runtime, and refuses to run a second launcher for
 * the same project name. Only the first instance creates and shows the main window, which starts
 * the update.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace WebUpdaterClient_Windows
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Logger.Write("---------------------------------------------------------------");
            Logger.Write($"Launcher started: {Process.GetCurrentProcess().MainModule.FileName} " +
                         $"on {RuntimeInformation.FrameworkDescription}");

            // The mutex name is built from ProjectModel.Name, so launchers for different projects
            // can run side by side. When another instance holds the lock, this one shuts down
            // before any window exists.
            if (!SingleInstance.TryAcquire(ProjectModel.Name))
            {
                Logger.Write("Another launcher for this project is already running. Exiting.");
                Shutdown();
                return;
            }

            MainWindow window = new MainWindow();
            window.Show();
        }
    }
}
