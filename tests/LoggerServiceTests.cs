/*
 * Checks that LoggerService gathers errors and writes them with SaveErrorLogToFile to errorLog.txt
 * in the current directory, both for a failed check and for many threads logging at once.
 */
using TalleZa;
using Xunit;

namespace Tests
{
    public class LoggerServiceTests
    {
        [Fact]
        public void FailedChecksAreSavedToTheErrorLog()
        {
            // Only the false condition is logged, and its error, WRONG_PARAMETER, is returned; the
            // true condition's error is neither.
            var result = EvneRexAPI_ErrorHandler.Check([true, false], [API_Error.EMPTY_PARAMETER, API_Error.WRONG_PARAMETER], out API_Error error);

            Assert.False(result.IsValid);
            Assert.Equal(API_Error.WRONG_PARAMETER, error);

            LoggerService.SaveErrorLogToFile();
            string log = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "errorLog.txt"));
            // Entries name the calling class.
            Assert.Contains("in classLoggerServiceTests :  The parameter violats the logical rules", log);
            Assert.DoesNotContain("in classLoggerServiceTests :  The parameter handed to the function was empty", log);
        }

        [Fact]
        public void ErrorsLoggedFromManyThreadsAreAllKept()
        {
            Parallel.For(0, 20000, i => LoggerService.LogError("parallel error " + i));

            LoggerService.SaveErrorLogToFile();
            string log = File.ReadAllText(Path.Combine(Directory.GetCurrentDirectory(), "errorLog.txt"));
            // Each of the 20 000 messages must appear once; splitting on the prefix yields one
            // more piece than there are matches.
            Assert.Equal(20000, log.Split("parallel error ").Length - 1);
        }
    }
}
