/*
 * Closes the Mola windows of one installation before its files are replaced or removed. Mola's
 * window is a browser window whose profile folder is <target>\pencere, so every process of that
 * window carries the folder in its command line. Windows of other Mola folders and other browser
 * windows are left open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;

internal static class Browser
{
    /// <summary>
    /// Asks each window to close, waits a few seconds and ends what still runs. Returns how many
    /// processes were closed; a process list that cannot be read counts as none, so install and
    /// removal go on.
    /// </summary>
    public static int Close(string target)
    {
        string profile = Path.Combine(target, "pencere");
        List<Process> found = new List<Process>();
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process"))
            using (ManagementObjectCollection processes = searcher.Get())
                foreach (ManagementObject o in processes)
                {
                    string line = o["CommandLine"] as string;
                    if (line == null || Names(line, profile) == false)
                        continue;
                    try
                    {
                        found.Add(Process.GetProcessById(Convert.ToInt32(o["ProcessId"])));
                    }
                    catch (ArgumentException)
                    {
                        // Already gone.
                    }
                }
        }
        catch (Exception)
        {
            return 0;
        }
        foreach (Process p in found)
            try
            {
                p.CloseMainWindow();
            }
            catch (Exception)
            {
            }
        for (int i = 0; i < 20 && found.Exists(delegate(Process p) { return Running(p); }); i++)
            Thread.Sleep(250);
        int closed = 0;
        foreach (Process p in found)
            using (p)
            {
                try
                {
                    if (Running(p))
                    {
                        p.Kill();
                        p.WaitForExit(2000);
                    }
                    closed++;
                }
                catch (Exception)
                {
                }
            }
        return closed;
    }

    static bool Running(Process p)
    {
        try
        {
            return p.HasExited == false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the command line holds the folder as a whole path, quoted or not, so that
    /// C:\Mola\pencere does not match C:\Mola\pencere2.
    /// </summary>
    static bool Names(string line, string folder)
    {
        for (int at = line.IndexOf(folder, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = line.IndexOf(folder, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            int end = at + folder.Length;
            bool before = at == 0 || " \"=".IndexOf(line[at - 1]) >= 0;
            bool after = end == line.Length || " \"\\".IndexOf(line[end]) >= 0;
            if (before && after)
                return true;
        }
        return false;
    }
}
