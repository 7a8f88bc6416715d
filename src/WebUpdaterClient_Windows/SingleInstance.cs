using System;
using System.Threading;

namespace WebUpdaterClient_Windows
{
    /// <summary>
    /// Allows only one launcher instance per project at a time.
    /// A local mutex is per user session, so a copy running in another user's session does not block this one.
    /// </summary>
    public static class SingleInstance
    {
        /// <summary>
        /// Held in a static field so the mutex stays alive until the process exits; when the
        /// process ends, the next launcher can take it.
        /// </summary>
        private static Mutex mutex;

        /// <summary>true when this is the first launcher for the project; false when one is already running.</summary>
        public static bool TryAcquire(string projectName)
        {
            try
            {
                // A backslash inside a mutex name would be read as a namespace separator, so it is
                // swapped out of the project part; a null name gives one shared gate.
                string name = "Local\\JALVONORLauncher_" + (projectName ?? string.Empty).Replace('\\', '_');
                mutex = new Mutex(false, name);
                try
                {
                    // A zero timeout tests without waiting, so a second launcher exits at once
                    // instead of hanging.
                    return mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // The previous launcher crashed while holding the mutex; that still counts as exclusive access.
                    return true;
                }
            }
            catch
            {
                // If the gate cannot be created, do not prevent the update from running.
                return true;
            }
        }
    }
}
