/*
 * Starts the program named by the first argument, passes it the remaining arguments, and waits for
 * it to exit; it returns 0 after a normal exit and 1 when there are no arguments or the launch
 * throws. While the child runs, this process suppresses critical-error and fault dialogs, then
 * restores the old mode. Another process can ask for shutdown through a named event built from
 * this launcher's id. That request, or an unhandled exception, is passed on by setting the event
 * named for the child's id, and the child is killed if that fails.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NLog;

namespace FmProcessLauncher
{
    public class Program
    {
        #region Private Constants And Static Fields

        /// <summary>
        /// Joined with a process id to form a global event name, both for the event this launcher
        /// waits on and for the one it sets for the child.
        /// </summary>
        private const string CloseEventNamePrefix = @"Global\close-event-e97866ac-ae42-42ed-9cea-849a44fdfdf5-";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Child process started by Main; ExitCgMiner reads it to signal or kill the child.
        /// </summary>
        private static Process _cgMinerProcess;

        #endregion

        #region Private Methods

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int SetErrorMode(int wMode);

        #endregion

        #region Public Methods

        public static int Main(string[] args)
        {
            Logger.Trace("FmProcessLauncher started");

            if (args == null || args.Length == 0)
            {
                Logger.Trace("FmProcessLauncher unable to run without arguments");
                return 1;
            }

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            try
            {
                string fileName = args[0];

                var arguments = new StringBuilder();

                if (args.Length > 1)
                {
                    // Rejoins args[1..] with single spaces, last one appended alone so no trailing
                    // space. An argument that holds a space is put in double quotes, so that it
                    // reaches the child whole; its trailing backslashes are doubled, so that they
                    // don't escape the closing quote.
                    Func<string, string> quote = arg => arg.Contains(" ")
                        ? "\"" + arg + new string('\\', arg.Length - arg.TrimEnd('\\').Length) + "\""
                        : arg;
                    for (int i = 1; i < args.Length - 1; i++)
                    {
                        arguments.Append(quote(args[i]));
                        arguments.Append(' ');
                    }

                    arguments.Append(quote(args[args.Length - 1]));
                }

                var processStartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments.ToString(),
                    UseShellExecute = false,
                };

                Logger.Trace("FileName = {0}", processStartInfo.FileName);
                Logger.Trace("Arguments = {0}", processStartInfo.Arguments);

                int oldErrorMode = SetErrorMode(3); // SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX
                Logger.Trace("Set error mode to 3. Old error mode is {0}", oldErrorMode);

                try
                {
                    _cgMinerProcess = Process.Start(processStartInfo);
                    // Registering the wait before blocking lets a shutdown request run on a pool
                    // thread while the main thread sits in WaitForExit.
                    WaitForExitAsync();
                    _cgMinerProcess.WaitForExit();
                }
                finally
                {
                    // In finally so the previous error mode comes back even if the start or the
                    // wait throws.
                    SetErrorMode(oldErrorMode);
                    Logger.Trace("Restored error mode to {0}", oldErrorMode);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Trace("Launch process has failed with error: {0}", ex);
            }

            return 1;
        }

        #endregion

        #region Private Methods

        private static void WaitForExitAsync()
        {
            // Named with the launcher's own id, so any process that knows that id can request
            // shutdown.
            var closeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, CloseEventNamePrefix + Process.GetCurrentProcess().Id);
            // Waits forever, and executeOnlyOnce fires the callback at most once.
            ThreadPool.RegisterWaitForSingleObject(closeEvent, OnExitRequested, null, Timeout.Infinite, true);
        }

        private static void OnExitRequested(object state, bool timedOut)
        {
            ExitCgMiner();
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            ExitCgMiner();
        }

        private static void ExitCgMiner()
        {
            try
            {
                // Opens or creates the event named for the child's id and sets it; any exception
                // here falls through to killing the child.
                using (var closeEvent = new EventWaitHandle(false, EventResetMode.ManualReset, CloseEventNamePrefix + _cgMinerProcess.Id))
                {
                    closeEvent.Set();
                }
            }
            catch
            {
                _cgMinerProcess.Kill();
            }
        }

        #endregion
    }
}
