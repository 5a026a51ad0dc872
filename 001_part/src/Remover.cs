/*
 * Removes an installation of the app from the folder in Target. Run checks that the folder really
 * holds the app, closes its windows, runs its stop script and kills processes started from the
 * folder. It then deletes matching shortcuts and, when running as administrator, the firewall
 * rules found for the folder's program. Next it deletes the program items, and the data items if
 * asked, and finally drops the uninstall registry entries that point to this folder. All methods
 * append to one shared in-memory log, which SaveLog writes out. ScheduleSelfDelete must come last
 * because it starts a detached cmd that removes this executable and the empty folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Marks an expected failure: Describe returns its message as is, and LogFailure leaves out the
/// stack trace for it.
/// </summary>
class RemoveError : Exception
{
    public RemoveError(string message) : base(message)
    {
    }
}

class Remover
{
    public const string Version = "0.1.40";
    public const string ExeName = "Mola-Kaldir.exe";
    /// <summary>
    /// The trailing backslash lets a subkey name be appended directly; Unregister trims it to open
    /// the parent key.
    /// </summary>
    const string UninstallKeys = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    /// <summary>
    /// Defaults to this executable's folder. Entry replaces it with Normalize's result, so
    /// Unregister's comparison with a normalized InstallLocation matches.
    /// </summary>
    public string Target;
    public bool DeleteData;
    /// <summary>
    /// Used as the Uninstall subkey name. Any value other than the default adds a --kayit-adi
    /// argument to the uninstall command and a suffix to DisplayName.
    /// </summary>
    public string KeyName = "Mola";
    /// <summary>
    /// Messages for the user about steps that could not be completed; adding one does not stop the
    /// run.
    /// </summary>
    public readonly List<string> Notes = new List<string>();
    /// <summary>
    /// Set only when the user is not an administrator: the number of firewall rules left behind,
    /// which Entry turns into a hint in the log.
    /// </summary>
    public int FirewallLeft;
    /// <summary>
    /// The no-op default lets Step call it without a null check.
    /// </summary>
    public Action<string> Progress = delegate(string _) {};

    /// <summary>
    /// Every access is locked, so an append in Log cannot interleave with SaveLog's read-and-clear.
    /// </summary>
    readonly StringBuilder log = new StringBuilder();
    /// <summary>
    /// Path of the last successful log write, returned again when a later SaveLog has nothing new
    /// to write.
    /// </summary>
    string savedLog;

    public Remover()
    {
        Target = AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>
    /// Any failure counts as not administrator, so RemoveFirewallRule then only counts the rules.
    /// </summary>
    public static bool IsAdmin()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string Normalize(string path)
    {
        // Strips spaces and quotes, expands %VARS% and makes the path absolute; for example
        // "\"%ProgramFiles%\\Mola\\\"" becomes C:\Program Files\Mola.
        string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
        // A root such as "C:\" is exactly 3 characters and keeps its backslash, because "C:" alone
        // would mean the current directory on that drive.
        return full.Length <= 3 ? full : full.TrimEnd('\\');
    }

    public static string SelfPath()
    {
        return Normalize(Assembly.GetExecutingAssembly().Location);
    }

    /// <summary>
    /// Both sides get a trailing backslash, so C:\Mola2\x is not inside C:\Mola, while the folder
    /// itself counts as inside itself.
    /// </summary>
    static bool Inside(string path, string folder)
    {
        string p = path.TrimEnd('\\') + "\\";
        return p.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    #region Log

    public void Log(string line)
    {
        lock (log)
        {
            log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line);
        }
    }

    void Step(string text)
    {
        Log(text);
        Progress(text);
    }

    #endregion

    #region Kayıt

    /// <summary>
    /// Refuses a drive root: "C:\" and "C:" both trim to "C:". Otherwise it accepts the folder as
    /// soon as any one marker file exists.
    /// </summary>
    public void CheckTarget()
    {
        string root = Path.GetPathRoot(Target).TrimEnd('\\');
        if (root.Equals(Target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new RemoveError("Bir sürücünün kökü kaldırılamaz (" + Target + ").");
        foreach (string marker in new[] { "Mola.exe", ExeName, @"app\manifest.json", @"runtime\node.exe" })
            if (File.Exists(Path.Combine(Target, marker)))
                return;
        throw new RemoveError("Bu klasörde Mola kurulumu bulunamadı: " + Target);
    }

    public void Register()
    {
        // Checked first, so no registry entry is ever written for a folder that lacks the app.
        CheckTarget();
        // Sums the files under app and runtime plus the top-level .exe files. EstimatedSize is in
        // kilobytes, so 5,242,880 bytes is stored as 5120.
        long bytes = 0;
        foreach (string sub in new[] { "app", "runtime" })
        {
            string full = Path.Combine(Target, sub);
            if (Directory.Exists(full))
                foreach (string f in Directory.GetFiles(full, "*", SearchOption.AllDirectories))
                    bytes += new FileInfo(f).Length;
        }
        foreach (string f in Directory.GetFiles(Target, "*.exe"))
            bytes += new FileInfo(f).Length;

        // For KeyName "Test" this gives "<Target>\Mola-Kaldir.exe" in quotes followed by
        // --kayit-adi Test. Entry restricts KeyName to letters, digits, - and _, so it needs no
        // quoting.
        string uninstall = "\"" + Path.Combine(Target, ExeName) + "\"" + (KeyName == "Mola" ? "" : " --kayit-adi " + KeyName);
        // CreateSubKey also opens an existing key, so registering again overwrites the values in
        // place.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKeys + KeyName))
        {
            k.SetValue("DisplayName", KeyName == "Mola" ? "Mola" : "Mola (" + KeyName + ")");
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "Sellalin Studios");
            k.SetValue("DisplayIcon", Path.Combine(Target, "Mola.exe") + ",0");
            k.SetValue("InstallLocation", Target);
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            k.SetValue("UninstallString", uninstall);
            k.SetValue("QuietUninstallString", uninstall + " --sessiz");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            k.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
        }
        Log(@"Windows ""Uygulamalar"" kaydı yazıldı: HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + KeyName + " (" + Target + ")");
    }

    /// <summary>
    /// Collects every entry whose Publisher equals the value Register writes and whose
    /// InstallLocation normalizes to Target. Several entries made under different KeyNames for the
    /// same folder are all deleted. Entries for other folders are logged and left alone.
    /// </summary>
    void Unregister()
    {
        List<string> ours = new List<string>();
        using (RegistryKey parent = Registry.CurrentUser.OpenSubKey(UninstallKeys.TrimEnd('\\')))
        {
            if (parent != null)
                foreach (string k in parent.GetSubKeyNames())
                    using (RegistryKey sub = parent.OpenSubKey(k))
                    {
                        // A subkey that cannot be opened comes back null and is skipped.
                        if (sub == null || !"Sellalin Studios".Equals(sub.GetValue("Publisher") as string))
                            continue;
                        string location = sub.GetValue("InstallLocation") as string;
                        if (string.IsNullOrEmpty(location))
                            continue;
                        // Normalize can throw on a malformed path; such an entry is treated as
                        // belonging to another folder.
                        try
                        {
                            if (Normalize(location).Equals(Target, StringComparison.OrdinalIgnoreCase))
                                ours.Add(k);
                        }
                        catch (Exception)
                        {
                        }
                        if (ours.Contains(k) == false)
                            Log("Windows kaydı " + k + " başka bir klasörü gösteriyor (" + location + "), dokunulmadı.");
                    }
        }
        if (ours.Count == 0)
            Log("Bu klasör için Windows kaydı yok.");
        foreach (string k in ours)
        {
            // The false argument means no exception if the key has already gone.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeys + k, false);
            Log("Windows kaydı silindi: " + k);
        }
    }

    #endregion

    #region Kaldırma

    /// <summary>
    /// Relative names of the program's files and folders; Run deletes each one under Target.
    /// </summary>
    static readonly string[] ProgramItems = AppStrings.ProgramItems;

    /// <summary>
    /// The order matters. Processes are stopped before deletion so they release their files. The
    /// registry entry goes last, so if a Delete throws, the Apps entry remains and removal can be
    /// started again.
    /// </summary>
    public void Run()
    {
        Log("Mola " + Version + " kaldırılıyor. Klasör: " + Target + "  Veriler: " + (DeleteData ? "SİLİNECEK" : "korunuyor") + "  Yönetici: " + (IsAdmin() ? "evet" : "hayır"));
        // Repeated here so that no caller of Run can delete from a folder that lacks the app.
        CheckTarget();
        Step("Mola pencereleri kapatılıyor…");
        CloseWindows();
        Step("Çalışan Mola durduruluyor…");
        string stop = Path.Combine(Target, "Mola-Durdur.cmd");
        // Waits at most 30 seconds and ignores the exit code; StopPrograms then kills whatever is
        // still running from the folder.
        if (File.Exists(stop))
            RunHidden("cmd.exe", "/d /c \"\"" + stop + "\"\"", 30000);
        StopPrograms();
        Step("Simgeler kaldırılıyor…");
        RemoveShortcuts();
        Step("Güvenlik duvarı izni denetleniyor…");
        RemoveFirewallRule();
        Step("Program dosyaları siliniyor…");
        // Delete throws once its retries run out, which ends Run before Unregister.
        foreach (string item in ProgramItems)
            Delete(Path.Combine(Target, item));
        if (DeleteData)
        {
            Step("Veriler ve yedekler siliniyor…");
            foreach (string e in Directory.GetFileSystemEntries(Target))
                if (IsData(Path.GetFileName(e)))
                    Delete(e);
            // After deleting data, any entry other than this executable means the folder holds
            // foreign files; a note is added and the loop stops at the first one. The executable
            // itself is left to ScheduleSelfDelete, whose rmdir only removes an empty folder.
            foreach (string e in Directory.GetFileSystemEntries(Target))
                if (Normalize(e).Equals(SelfPath(), StringComparison.OrdinalIgnoreCase) == false)
                {
                    Notes.Add("Klasörde Mola'ya ait olmayan dosyalar olduğu için klasör silinmedi: " + Target);
                    Log("Silinmeyen öğe: " + e);
                    break;
                }
        }
        else
            Log("Veriler korundu (" + string.Join(", ", AppStrings.DataItems) + ", *.anahtar, *-tasima-oncesi-*).");
        Unregister();
        Step("Mola kaldırıldı.");
    }

    /// <summary>
    /// Matches exact names from AppStrings.DataItems, or patterns such as "veri-yedek.zip", "x.anahtar" or
    /// "ayar-tasima-oncesi-1.json".
    /// </summary>
    static bool IsData(string name)
    {
        foreach (string d in AppStrings.DataItems)
            if (name.Equals(d, StringComparison.OrdinalIgnoreCase))
                return true;
        return name.StartsWith("veri-", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("veri.", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".anahtar", StringComparison.OrdinalIgnoreCase) ||
            name.IndexOf("-tasima-oncesi-", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    void CloseWindows()
    {
        // The count returned is only logged.
        int closed = Browser.Close(Target);
        if (closed > 0)
            Log(closed + " Mola pencere işlemi kapatıldı.");
    }

    /// <summary>
    /// Lists all processes through WMI. It skips those whose ExecutablePath is not readable (null)
    /// and this process itself, since this executable may sit inside Target.
    /// </summary>
    void StopPrograms()
    {
        int self = Process.GetCurrentProcess().Id;
        bool killed = false;
        using (ManagementObjectCollection processes = Query("SELECT ProcessId, ExecutablePath FROM Win32_Process"))
        foreach (ManagementObject o in processes)
        {
            string path = o["ExecutablePath"] as string;
            int id = Convert.ToInt32(o["ProcessId"]);
            if (path == null || id == self || Inside(path, Target) == false)
                continue;
            try
            {
                // Kill failures are logged rather than thrown; files still held open are left to
                // DeleteFile's retries.
                Process.GetProcessById(id).Kill();
                killed = true;
                Log("Durduruldu: " + path + " (" + id + ")");
            }
            catch (Exception e)
            {
                Log("Durdurulamadı: " + path + ": " + e.Message);
            }
        }
        // The pause gives killed processes time to exit before deletion starts.
        if (killed)
            Thread.Sleep(1500);
    }

    static ManagementObjectCollection Query(string wql)
    {
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wql))
            return searcher.Get();
    }

    // Masaüstü, Başlat menüsü ve Başlangıç klasöründeki kısayollardan
    // hedefi bu klasör olanları siler.
    void RemoveShortcuts()
    {
        // WScript.Shell is created by late binding; if the ProgID is missing, the user is told to
        // remove the icon by hand.
        Type t = Type.GetTypeFromProgID("WScript.Shell", false);
        if (t == null)
        {
            Notes.Add("Simgeler kaldırılamadı; masaüstündeki Mola simgesini elle silin.");
            return;
        }
        object shell = Activator.CreateInstance(t);
        foreach (Environment.SpecialFolder folder in new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.Programs,          // Başlat menüsü
            Environment.SpecialFolder.Startup
        })
        {
            string dir = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(dir) == false && Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir, "*.lnk"))
                    try
                    {
                        // CreateShortcut loads the existing .lnk, and TargetPath is read through
                        // reflection.
                        object link = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { file });
                        string target = link.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, link, null) as string;
                        // Shortcuts with an empty target or a target outside Target are kept; an
                        // error on one file is logged and the loop goes on.
                        if (string.IsNullOrEmpty(target) || Inside(target, Target) == false)
                            continue;
                        DeleteFile(file);
                        Log("Kısayol silindi: " + file);
                    }
                    catch (Exception e)
                    {
                        Log("Kısayol okunamadı: " + file + ": " + e.Message);
                    }
        }
    }

    /// <summary>
    /// A null list means the lookup failed, which is kept apart from an empty list meaning no
    /// rules.
    /// </summary>
    void RemoveFirewallRule()
    {
        string node = Local.Node(Target);
        List<Firewall.Rule> rules = Firewall.Inbound(node);
        if (rules == null)
        {
            Log("Güvenlik duvarı kuralları okunamadı.");
            return;
        }
        if (rules.Count == 0)
        {
            Log("Güvenlik duvarı: bu klasörün programı için kural yok.");
            return;
        }
        foreach (Firewall.Rule r in rules)
            Log("Güvenlik duvarı: " + Firewall.Describe(r));

        // CleanFirewall reads the rules again itself and checks afterwards that none remain; when
        // it returns false, a note points the user to the log.
        if (IsAdmin())
        {
            // Kurallar yalnız yönetici olarak silinebilir; değilse sayıları bildirilir.
            if (CleanFirewall(false) == false)
                Notes.Add("Güvenlik duvarındaki Mola izinleri silinemedi. Ayrıntılar: " + Path.Combine(Target, @"logs\kurulum.log"));
        }
        else
        {
            FirewallLeft = rules.Count;
            Log("Güvenlik duvarı kuralları kaldı (yönetici değil): " + rules.Count);
        }
    }

    // Güvenlik duvarı kurallarını silmek yönetici yetkisi gerektirir.
    public bool CleanFirewall(bool dry)
    {
        // With dry set it prints the rules and the commands from Firewall.Plan, passes true to
        // Firewall.Run with a callback that prints and logs each line, and returns true. Otherwise
        // it runs the commands and reads the rules again.
        string node = Local.Node(Target);
        List<Firewall.Rule> before = Firewall.Inbound(node);
        if (before == null)
        {
            Log("Güvenlik duvarı kuralları okunamadı.");
            return false;
        }
        List<string> commands = Firewall.Plan(node, "Mola", before, false);
        if (dry)
        {
            Firewall.Print("DENEME: hiçbir şey değiştirilmez. Program: " + node + "  Yönetici: " + (IsAdmin() ? "evet" : "hayır"));
            Firewall.Print("Bu program için gelen bağlantı kuralları: " + (before.Count == 0 ? "yok" : ""));
            foreach (Firewall.Rule r in before)
                Firewall.Print("  " + Firewall.Describe(r) + "  " + r.Program);
            Firewall.Print(commands.Count == 0 ? "Silinecek kural yok." : "Çalıştırılacak komutlar:");
            Firewall.Run(commands, true, delegate(string line) { Firewall.Print("  " + line); Log("Güvenlik duvarı (deneme): " + line); });
            return true;
        }
        Firewall.Run(commands, false, delegate(string line) { Log("Güvenlik duvarı: " + line); });
        List<Firewall.Rule> after = Firewall.Inbound(node);
        // A failed re-read counts as failure, so true means the lookup worked and found no rules.
        bool gone = after != null && after.Count == 0;
        Log("Güvenlik duvarı: " + (gone ? "bu klasörün bütün kuralları silindi." : "silinemeyen kural var."));
        return gone;
    }

    #endregion

    #region Dosyalar

    /// <summary>
    /// Handles a folder or a file; a path that does not exist is ignored.
    /// </summary>
    void Delete(string path)
    {
        if (Directory.Exists(path))
        {
            try
            {
                DeleteDirectory(path);
            }
            catch (IOException)
            {
                // .NET'in silemediği uzun yollu klasörler "\\?\" önekiyle rd ile denenir.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw;
                // rd is given up to two minutes and its exit code is ignored; whether the folder
                // still exists decides, and if it does, the original IOException is rethrown.
                RunHidden("cmd.exe", "/d /c rd /s /q \"\\\\?\\" + path + "\"", 120000);
                if (Directory.Exists(path))
                    throw;
                Log("Uzun yollu klasör silindi: " + path);
            }
        }
        else if (File.Exists(path))
            DeleteFile(path);
    }

    /// <summary>
    /// Clears attributes such as read-only first. A locked or denied file is retried up to 20
    /// times, 500 ms apart (about 10 s), and the last error is then rethrown. A file that has
    /// vanished counts as done.
    /// </summary>
    static void DeleteFile(string path)
    {
        for (int attempt = 1; ; attempt++)
            try
            {
                if (File.Exists(path) == false)
                    return;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return;
            }
            catch (IOException)
            {
                if (attempt >= 20)
                    throw;
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt >= 20)
                    throw;
                Thread.Sleep(500);
            }
    }

    /// <summary>
    /// A junction or symbolic link is removed as a link without descending into it, so files at its
    /// target stay. Otherwise deletion is depth-first: files, then subfolders, then the now-empty
    /// folder with the same 20-try retry.
    /// </summary>
    static void DeleteDirectory(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            Directory.Delete(path, false);
            return;
        }
        foreach (string f in Directory.GetFiles(path))
            DeleteFile(f);
        foreach (string d in Directory.GetDirectories(path))
            DeleteDirectory(d);
        for (int attempt = 1; ; attempt++)
            try
            {
                Directory.Delete(path, false);
                return;
            }
            catch (IOException)
            {
                if (attempt >= 20)
                    throw;
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException)
            {
                if (attempt >= 20)
                    throw;
                Thread.Sleep(500);
            }
    }

    #endregion

    #region Süreç

    /// <summary>
    /// Returns the exit code, or -1 if the process was still running at the timeout and was killed.
    /// </summary>
    static int RunHidden(string file, string arguments, int timeout)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WindowStyle = ProcessWindowStyle.Hidden;
        using (Process p = Process.Start(info))
        {
            if (p.WaitForExit(timeout) == false)
            {
                try { p.Kill(); }
                catch (Exception) { }
                return -1;
            }
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Decodes standard output with the console's OEM code page. Output is read to the end before
    /// waiting, so a full pipe cannot block the child process. Any failure returns null.
    /// </summary>
    static string Output(string file, string arguments)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            using (Process p = Process.Start(info))
            {
                string result = p.StandardOutput.ReadToEnd();
                p.WaitForExit(30000);
                return result;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Çalışan bir program kendi klasörünü silemez; yardımcı süreç programdan bağımsızdır.
    public void ScheduleSelfDelete()
    {
        string self = SelfPath();
        // Nothing is scheduled when the executable lies outside Target.
        if (Inside(self, Target) == false)
            return;
        // ping -n 3 delays about two seconds so this process can exit first. del then removes the
        // executable, and rmdir without /s removes the folder only if it is empty, with errors
        // hidden. The temp working directory keeps cmd from holding Target open.
        ProcessStartInfo info = new ProcessStartInfo("cmd.exe",
            "/d /c \"ping -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\" & rmdir \"" + Target + "\" 2>nul\"");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WorkingDirectory = Path.GetTempPath();
        try
        {
            Process.Start(info);
        }
        catch (Exception e)
        {
            Log("Kaldırma programı kendini silemedi: " + e.Message);
        }
    }

    #endregion

    #region Günlük

    /// <summary>
    /// Takes the pending text and clears it under the lock. It appends to logs\kurulum.log when
    /// that folder exists, or else to a file in temp, and returns the path written or null. Because
    /// the buffer is cleared first, the text is lost if both writes fail.
    /// </summary>
    public string SaveLog()
    {
        string pending;
        lock (log)
        {
            pending = log.ToString();
            log.Clear();
        }
        if (pending.Length == 0)
            return savedLog;
        string dir = Path.Combine(Target, "logs");
        try
        {
            // A missing logs folder is turned into an exception so the temp fallback below handles
            // it.
            if (Directory.Exists(dir) == false)
                throw new IOException();
            string path = Path.Combine(dir, "kurulum.log");
            File.AppendAllText(path, pending + Environment.NewLine, Encoding.UTF8);
            return savedLog = path;
        }
        catch (Exception)
        {
            try
            {
                // Klasör silinmiş ya da erişilemiyorsa kayıt temp'e yazılır.
                string path = Path.Combine(Path.GetTempPath(), "Mola-kaldirma.log");
                File.AppendAllText(path, pending + Environment.NewLine, Encoding.UTF8);
                return savedLog = path;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Expected RemoveErrors are logged by message only; anything else also gets its full text and
    /// stack trace.
    /// </summary>
    public void LogFailure(Exception e)
    {
        Log("Hata: " + Describe(e));
        if ((e is RemoveError) == false)
            Log(e.ToString());
    }

    /// <summary>
    /// RemoveError is shown as is, file errors get advice to close the app and retry, and anything
    /// else is labelled unexpected.
    /// </summary>
    public static string Describe(Exception e)
    {
        if (e is RemoveError)
            return e.Message;
        if (e is UnauthorizedAccessException || e is IOException)
            return "Bazı dosyalar silinemedi: " + e.Message + "\n\nMola açıksa şeritteki \"Kapat\" ile kapatın ve yeniden deneyin.";
        return "Beklenmeyen hata: " + e.Message;
    }

    #endregion
}
