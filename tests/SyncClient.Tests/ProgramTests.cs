/*
 * Runs the program with no arguments and with two job names it rejects, expecting exit code 1 and
 * a usage message on standard error.
 */
namespace SyncClient.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData()]
        [InlineData("NoSuchJob")]
        [InlineData("ApplicationLogWriteLogPOS")]
        public async Task AMissingOrUnknownJobPrintsTheUsageAndFails(params string[] args)
        {
            var error = new StringWriter();
            // The real error stream is kept so the finally block restores it even when the
            // assertion throws.
            var console = Console.Error;
            Console.SetError(error);
            try
            {
                Assert.Equal(1, await Program.Main(args));
            }
            finally
            {
                Console.SetError(console);
            }
            Assert.Contains("Usage: SyncClient <job>", error.ToString());
            Assert.Contains("StartSyncInPOS", error.ToString());
        }
    }
}
