/*
 * Raises the static Logger.MinimumLevel to Warning, logs one info line and one warning line tagged
 * with a fresh GUID, then reads the current log file. Only the warning may appear, carrying a
 * timestamp, its level and the logger name, in a Logs folder beside the app. The previous level is
 * restored in finally because the setting is shared by every logger.
 */
using selnetor.Utils.Logger;
using Xunit;

namespace Selnetor.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LinesBelowMinimumLevelAreDroppedAndOthersReachTheFile()
        {
            var previous = Logger.MinimumLevel;
            try
            {
                Logger.MinimumLevel = Logger.LogLevel.Warning;
                var logger = LoggerFactory.GetLogger("LoggerTests");
                // The unique marker lets the test find its own lines in a file other tests also
                // write to.
                string marker = Guid.NewGuid().ToString("N");

                logger.LogInfo("info-" + marker);
                logger.LogWarning("warn-" + marker);

                var lines = File.ReadAllLines(Logger.CurrentLogFile);
                Assert.DoesNotContain(lines, l => l.Contains("info-" + marker));
                var line = Assert.Single(lines, l => l.Contains("warn-" + marker));
                Assert.Contains("[WARNING]", line);
                Assert.Contains("[LoggerTests]", line);
                Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}", line);
                Assert.Equal(Path.Combine(AppContext.BaseDirectory, "Logs"), Path.GetDirectoryName(Logger.CurrentLogFile));
            }
            finally
            {
                Logger.MinimumLevel = previous;
            }
        }
    }
}
