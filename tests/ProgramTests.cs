/*
 * Runs the built program as a separate process and checks its help text and exit codes. It also
 * checks that each malformed argument line fails with a message on standard error before anything
 * is copied.
 */
using System.IO;
using Xunit;

namespace DradaRio.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void HelpListsEverySwitchAndTooFewArgumentsFail()
        {
            string folder = Run.NewFolder();
            var help = Run.Program(folder, "src dst /h");
            Assert.Equal(0, help.ExitCode);
            // Output is the rendered screen, so each switch is matched as a terminal would show
            // it.
            foreach (string item in new[] { "Usage: DradaRio <source> <destination>", "/sub", "/newer", "/ifdifferent", "/delete", "/readonly", "/continue", "/threads:N", "/o:n|s|f|v", "/log:file", "/error:file", "/quiet", "/echo", "/source", "/destination", "/username:", "/password:", "/passive", "/active", "/auto", "/explicit", "/implicit", "/ignorecertificate", "/retries:N", "/zip", "/contiguous", "/shadow", "-pattern", "#pattern", "+pattern", "^pattern", "!pattern", "R:" })
                Assert.Contains(item, help.Output);
            var tooFew = Run.Program(folder, "src");
            // A single argument is not enough, and the usage text still goes to standard output.
            Assert.NotEqual(0, tooFew.ExitCode);
            Assert.Contains("Usage:", tooFew.Output);
        }

        /// <summary>
        /// Each case pairs an argument line with a fragment of its error message. The thread and
        /// retry limits appear only in those messages.
        /// </summary>
        [Theory]
        [InlineData("src dst /threads:9", "Number of threads must be between 1 and 7.")]
        [InlineData("src dst /threads:x", "Failed to read number of threads")]
        [InlineData("src dst /source /retries:0", "Number of retries must be between 1 and 9.")]
        [InlineData("src dst /destination /shadow", "/shadow is only applicable to the source")]
        [InlineData("src /sub", "Please specify the destination.")]
        [InlineData("src dst extra", "Unrecognised argument: 'extra'")]
        [InlineData("src dst -R:a(b", "Ignore incorrectly formatted")]
        public void ArgumentMistakesGoToStandardErrorAndCopyNothing(string arguments, string message)
        {
            string folder = Run.NewFolder();
            // A source file exists, so a run that wrongly got past argument checking would create
            // dst, and the final assertion would catch it.
            Run.Write(folder, "src/a.txt", "a");
            var run = Run.Program(folder, arguments);
            Assert.NotEqual(0, run.ExitCode);
            Assert.Contains(message, run.Error);
            Assert.False(Directory.Exists(Path.Combine(folder, "dst")));
        }
    }
}
