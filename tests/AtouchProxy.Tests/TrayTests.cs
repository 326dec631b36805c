/*
 * End-to-end test that runs trayer as a one-icon system tray, starts the program on a fresh app
 * path, then uses xdotool to open the tray menu and click Exit. It passes if the program exits
 * within ten seconds and logs its stop message.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using R = ZalraTor.AtouchProxy.Properties.Resources;

namespace ZalraTor.AtouchProxy.Tests
{
    public class TrayTests
    {
        /// <summary>
        /// Blocks until the external command finishes, then disposes the process handle.
        /// </summary>
        private static void Run(string file, string args)
        {
            using (Process p = Process.Start(file, args))
                p.WaitForExit();
        }

        [Fact]
        public void ExitFromTheTrayMenuStopsTheProgram()
        {
            string home = TestEnv.NewAppPath();
            // A system tray of one icon in the display's top left corner.
            using (Process tray = Process.Start("trayer", "--edge top --align left --widthtype pixel --width 24 --heighttype pixel --height 24"))
            using (Process proc = TestEnv.StartProgram(home, ""))
            try
            {
                // Waits for the start-address error, formatted with an empty address, before
                // touching the tray.
                TestEnv.WaitFor(() => TestEnv.ChildLogged(home, Log.LogCategory.lgtError, String.Format(R.errStartAddress, "")));
                Thread.Sleep(1000);
                // The menu opens below the pointer: "Open", a separator, then "Exit".
                Run("xdotool", "mousemove 12 12 click 3");
                Thread.Sleep(1000);
                // These coordinates depend on that menu layout, so a change in the layout moves
                // the target.
                Run("xdotool", "mousemove 40 55 click 1");
                Assert.True(proc.WaitForExit(10000));
                Assert.True(TestEnv.ChildLogged(home, Log.LogCategory.lgtInfo, R.infoStop));
            }
            finally
            {
                // The process is still running here if an assertion failed before it exited.
                if (!proc.HasExited)
                    proc.Kill();
                tray.Kill();
            }
        }
    }
}
