/*
 * Runs Program.Main in this process with /bin/sh scripts as the child program, checking argument
 * passing, exit codes and close handling. Close tests start Main on a background task, read the
 * child's pid from a temp file, then set the launcher's named event and watch the child's event or
 * the task ending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FmProcessLauncher.Tests
{
    // Main runs in this process: Mono shares named events only inside one process.
    public class ProgramTests
    {
        private const string CloseEventNamePrefix = @"Global\close-event-e97866ac-ae42-42ed-9cea-849a44fdfdf5-";

        [Fact]
        public void LaunchPassesTheArgumentsInOrderAndReturnsZero()
        {
            string output = Path.GetTempFileName();
            // The script exits with 3, so the later assertion on 0 shows Main's result is not the
            // child's exit code.
            string script = WriteScript("for a in \"$@\"; do echo \"$a\" >> " + output + "; done\nexit 3\n");

            // A spaced argument and one ending in a backslash must each arrive as one unchanged
            // argument.
            Assert.Equal(0, Program.Main(new[] { "/bin/sh", script, "one", "two words", @"C:\My Dir\", "three" }));
            Assert.Equal(new[] { "one", "two words", @"C:\My Dir\", "three" }, File.ReadAllLines(output));
        }

        [Fact]
        public void NoArgumentsOrAMissingProgramReturnsOne()
        {
            Assert.Equal(1, Program.Main(new string[0]));
            Assert.Equal(1, Program.Main(new[] { "/no/such/program" }));
        }

        [Fact]
        public void CloseRequestSetsTheChildsCloseEvent()
        {
            Task<int> launcher = LaunchSleepingChild(out int childPid);
            using (var childEvent = new EventWaitHandle(false, EventResetMode.ManualReset, CloseEventNamePrefix + childPid))
            {
                RequestClose(() => Assert.True(childEvent.WaitOne(5000)));
            }

            // Sleep ignores the event, so the child is killed here to let Main finish and return
            // 0.
            Process.GetProcessById(childPid).Kill();
            Assert.True(launcher.Wait(5000));
            Assert.Equal(0, launcher.Result);
        }

        [Fact]
        public void CloseRequestKillsTheChildWhenItsEventCannotBeMade()
        {
            Task<int> launcher = LaunchSleepingChild(out int childPid);
            // Holding a mutex under the child's event name is meant to stop that event being made,
            // so Main must kill the child instead.
            using (new Mutex(false, CloseEventNamePrefix + childPid))
            {
                RequestClose(() => Assert.True(launcher.Wait(5000)));
            }

            Assert.Equal(0, launcher.Result);
        }

        private static string WriteScript(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        private static Task<int> LaunchSleepingChild(out int childPid)
        {
            string pidFile = Path.GetTempFileName();
            // Exec keeps the shell's pid, so the recorded pid is the sleep process Main waits on.
            string script = WriteScript("echo $$ > " + pidFile + "; exec sleep 30\n");
            Task<int> launcher = Task.Run(() => Program.Main(new[] { "/bin/sh", script }));
            // Waits at most 100 × 100 ms = 10 s; if the file stays empty, int.Parse throws.
            for (int i = 0; i < 100 && new FileInfo(pidFile).Length == 0; i++)
            {
                Thread.Sleep(100);
            }

            childPid = int.Parse(File.ReadAllText(pidFile).Trim());
            return launcher;
        }

        // The launcher's event is manual-reset and shared by every Main in this process: reset it after.
        private static void RequestClose(Action whileSet)
        {
            using (var launcherEvent = new EventWaitHandle(false, EventResetMode.ManualReset, CloseEventNamePrefix + Process.GetCurrentProcess().Id))
            {
                launcherEvent.Set();
                try
                {
                    whileSet();
                }
                finally
                {
                    // Reset runs in finally so a failed assertion still clears the shared event.
                    launcherEvent.Reset();
                }
            }
        }
    }
}
