using WebUpdaterClient_Windows;
using Xunit;

namespace WebUpdaterClient.Tests
{
    public class LoggerTests
    {
        private const long MaxSize = 1024L * 1024;

        [Fact]
        public void FullLogBecomesOldLogAndNewLogStarts()
        {
            string filler = new string('x', 4000);
            // Bounded, so a Write that silently fails ends the test instead of hanging it.
            for (int i = 0; i < 1000 && (!File.Exists(Logger.FilePath) || new FileInfo(Logger.FilePath).Length < MaxSize); i++)
                Logger.Write(filler);

            string last = "Last line " + Guid.NewGuid();
            Logger.Write(last);

            string oldLog = Path.Combine(Path.GetDirectoryName(Logger.FilePath)!,
                                         Path.GetFileNameWithoutExtension(Logger.FilePath) + ".old.log");
            Assert.True(File.Exists(oldLog));
            Assert.True(new FileInfo(oldLog).Length >= MaxSize);
            // Other tests may be appending to the log while it is read.
            using (var reader = new StreamReader(new FileStream(Logger.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(last, reader.ReadToEnd());
            Assert.True(new FileInfo(Logger.FilePath).Length < MaxSize);
        }
    }
}
