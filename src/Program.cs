/*
 * Starts the program: if no process whose name contains "winamp" is running it shows a prompt and
 * exits, otherwise it runs Form1 as the main window on an STA thread.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace BlueAmp
{
    public static class Program
    {
        /// <summary>
        /// Case-sensitive substring match against every running process name.
        /// </summary>
        private static bool IsProcessOpen(string name)
        {
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.Contains(name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Kills at most one process, the first whose name starts with name, and reports whether
        /// one was found.
        /// </summary>
        private static bool FindAndKillProcess(string name)
        {
            var processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                if (process.ProcessName.StartsWith(name))
                {
                    process.Kill();
                    return true;
                }
            }
            return false;
        }

        [STAThread]
        public static void Main()
        {
            IsProcessOpen("BlueAmp");
            if (!IsProcessOpen("winamp"))
            {
                MessageBox.Show("please start winamp first..");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
