/*
 * Checks that SingleInstance grants a project name to only one holder at a time.
 */
using WebUpdaterClient_Windows;
using Xunit;

namespace WebUpdaterClient.Tests
{
    public class SingleInstanceTests
    {
        [Fact]
        public void SecondLauncherForSameProjectIsRefused()
        {
            // A fresh GUID keeps the name from clashing with other tests or running launchers.
            string project = "SingleInstanceTest_" + Guid.NewGuid().ToString("N");
            Assert.True(SingleInstance.TryAcquire(project));

            bool sameProject = true, otherProject = false;
            // A mutex is held per thread, so the second launcher is played by another thread.
            Thread second = new Thread(() =>
            {
                sameProject = SingleInstance.TryAcquire(project);
                otherProject = SingleInstance.TryAcquire(project + "_other");
            });
            second.Start();
            second.Join();

            // The same name is refused while another name is still granted.
            Assert.False(sameProject);
            Assert.True(otherProject);
        }
    }
}
