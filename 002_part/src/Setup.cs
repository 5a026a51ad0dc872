/*
 * Installs or updates Mola into a target folder and has no UI of its own. Run checks the package
 * and the target, detects a copy already running from that folder, and lets the caller choose how
 * to update it. It then takes a backup, stops the old processes, and mirrors the package's app and
 * runtime trees into the target while keeping data, backup and log entries. After that it
 * registers the install with Windows, writes shortcuts, adds a firewall rule when LAN access
 * applies, and starts the server. Callers set the callbacks and flags before Run, then read
 * Warnings and the status flags and call SaveLog; failures arrive as InstallError or
 * InstallCancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// Raised for a known install problem whose message is ready to show the user as it stands;
/// Describe returns it unchanged and LogFailure logs no stack trace for it.
/// </summary>
internal class InstallError : Exception
{
    public InstallError(string message) : base(message) { }
}

/// <summary>
/// Raised when the user or the running Mola stops the update; LogFailure logs it without the error
/// prefix.
/// </summary>
internal class InstallCancelled : Exception
{
    public InstallCancelled(string message) : base(message) { }
}

// What is running in the chosen folder.
internal class Running
{
    public bool Trusted;          // The process listening on the port is this folder's Mola.
    public int OpenAccounts = -1; // -1: unknown (Mola did not answer).
    /// <summary>
    /// Like OpenAccounts, stays -1 unless Inspect got a 200 answer from a trusted process.
    /// </summary>
    public int PendingOrders = -1;
}

// Installer core without UI; callers wire Progress/Choose/Confirm.
internal class Setup
{
    public const string Version = "0.1.0";
    public const string LongPath = "Klasör yolu Windows için çok uzun.\n\nPaketi Masaüstü gibi kısa bir klasöre kopyalayıp yeniden çalıştırın; kurulacak klasör de kısa bir yolda olsun (varsayılan klasör uygundur).";
    /// <summary>
    /// Entry names that Mirror never deletes from the target, at any folder depth; IsKept also
    /// matches name patterns beyond this list.
    /// </summary>
    static readonly string[] Kept = new[] { "veri", "backups", "backup-keys", "restore-checks", "logs", "pencere" };

    public string Package;                    // Where this executable lives.
    public string Program;                    // Its program folder (application + runtime), copied to the target.
    public string Target;                     // Where Mola is installed.
    public readonly List<string> Warnings = new List<string>();

    public string KeyName = "Mola";           // Windows install record name.
    public bool Desktop = true;               // desktop shortcut.
    public bool Startup = true;               // open at Windows start.
    public bool Shortcuts = true;             // create shortcuts at all.
    public bool NoStart;                      // --baslatma.
    public bool FirewallAdded;                // firewall rule is in place.
    public bool FirewallDeclined;             // UAC prompt was denied.
    public bool FirewallNeeded;               // LAN listen and no exact rule yet.
    public bool Started;                      // start was attempted and succeeded.
    public bool Updated;                      // an existing Mola was replaced.
    public bool MayElevate;                   // may ask Windows for administrator rights for the firewall rule.
    /// <summary>
    /// Volatile so that a change made outside the polling loop in PrepareUpdate is seen by that
    /// loop on its next pass.
    /// </summary>
    public volatile bool Waiting;             // Progress indicator may show for the closing-time wait.
    public volatile bool Cancelled;           // Mola was closed while waiting: do not install over it later.
    public Action<string> Progress = delegate { };
    /// <summary>
    /// With the default delegates, a headless install updates at once and proceeds without asking.
    /// </summary>
    public Func<Running, string> Choose = delegate { return "simdi"; }; // returns: kapanis | simdi | vazgec
    public Func<string, bool> Confirm = delegate { return true; };      // returns: proceed?
    public IntPtr Owner = IntPtr.Zero;        // owner window for the elevation prompt.

    /// <summary>
    /// Guarded by a lock in both Log and SaveLog, so lines written during the closing-time wait
    /// cannot interleave with a save.
    /// </summary>
    readonly StringBuilder log = new StringBuilder();

    public Setup()
    {
        Package = AppDomain.CurrentDomain.BaseDirectory;
        // The package must hold a "program" folder beside the executable; CheckSource rejects the
        // install otherwise.
        Program = Path.Combine(Package, "program");
        Target = DefaultTarget();
    }

    public static string DefaultTarget()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mola");
    }

    public static bool IsAdmin()
    {
        return Local.IsAdmin();
    }

    public static string Normalize(string path)
    {
        // Strips spaces and surrounding quotes and expands %VARS% before making the path absolute;
        // for example "C:\Mola\" becomes "C:\Mola", while a drive root such as "C:\" keeps its
        // backslash because it is at most 3 characters.
        string full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
        return full.Length <= 3 ? full : full.TrimEnd('\\');
    }

    public void Log(string line)
    {
        // Only buffered in memory; nothing reaches disk until SaveLog.
        lock (log) { log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line); }
    }

    void Step(string text)
    {
        Log(text);
        // Step is for user-visible milestones; plain Log calls never reach the Progress callback.
        Progress(text);
    }

    public void Run()
    {
        Log("Mola " + Version + " kurulumu. Paket: " + Package + "  Hedef: " + Target
            + "  Yönetici: " + (IsAdmin() ? "evet" : "hayır")
            + "  Kısayollar: " + (Shortcuts ? ("masaüstü=" + Desktop + ", başlangıç=" + Startup) : "yok")
            + (NoStart ? "  Başlatma: hayır" : ""));

        // Both checks run before anything is created or stopped, so a rejected package or folder
        // leaves the machine untouched.
        CheckSource();
        CheckTarget();
        Directory.CreateDirectory(Target);

        int port = Local.Port(Target);
        // The update dialog and backup happen only when a Mola process from this folder is
        // running; otherwise existing stays null and StopRunning skips the orderly shutdown
        // request.
        Running existing = Local.OurNodes(Target).Count > 0 ? PrepareUpdate(port) : null;
        // Called even when nothing was found, because it also closes Mola windows and kills
        // leftover processes from the folder before files are replaced.
        StopRunning(port, existing);

        // Counts every file in the source trees, unchanged ones included, so the percentage in
        // Mirror reaches 100 when the last file is checked.
        int total = CountFiles(Path.Combine(Program, "app")) + CountFiles(Path.Combine(Program, "runtime"));
        // A one-element array lets the recursive Mirror calls share and advance a single counter.
        int[] done = new[] { 0 };
        Step("Dosyalar kopyalanıyor…");
        Mirror(Path.Combine(Program, "app"), Path.Combine(Target, "app"), done, total);
        Mirror(Path.Combine(Program, "runtime"), Path.Combine(Target, "runtime"), done, total);
        // These top-level files are always copied; the size and time comparison applies only
        // inside Mirror.
        foreach (string file in new[] { "Mola.exe", "Mola-Sunucu.cmd", "Mola-Durdur.cmd", "Mola-Kaldir.exe" })
            CopyFile(Path.Combine(Program, file), Path.Combine(Target, file));
        string guide = Path.Combine(Package, "BENIOKU.txt");
        if (File.Exists(guide)) CopyFile(guide, Path.Combine(Target, "BENIOKU.txt"));
        // Removes items listed in AppStrings.OldItems; DeleteFile does nothing for names that are
        // absent.
        foreach (string obsolete in AppStrings.OldItems) DeleteFile(Path.Combine(Target, obsolete));
        Log(done[0] + " dosya denetlendi.");

        // A final sanity check that the two files needed to run are in place after copying.
        if (!File.Exists(Path.Combine(Target, "Mola.exe")) || !File.Exists(Path.Combine(Target, "app\\server.mjs")))
            throw new InstallError("Kopyalama bitti ama Mola.exe ya da app\\server.mjs hedefte yok. Kurulumu yeniden deneyin.");

        Step("Windows'a kaydediliyor…");
        // The copied uninstaller writes the Windows install record; RunHidden returns -1 if it
        // runs longer than 30 seconds, which counts as failure here.
        int code = RunHidden(Path.Combine(Target, "Mola-Kaldir.exe"), "--kaydet --kayit-adi " + KeyName, 30000);
        Log("Windows \"Uygulamalar\" kaydı (" + KeyName + "): " + (code == 0 ? "yazıldı" : "yazılamadı, çıkış kodu " + code));
        // A failed registration only adds a warning; the install itself still succeeds.
        if (code != 0)
            Warnings.Add("Mola, Windows \"Uygulamalar\" listesine eklenemedi. Kaldırmak için " + Path.Combine(Target, "Mola-Kaldir.exe") + " dosyasını çalıştırın.");

        if (Shortcuts)
        {
            Step("Simgeler ekleniyor…");
            MakeShortcuts();
        }
        // Runs whether or not shortcuts were requested, because LAN access depends on the rule and
        // not on the icons.
        EnsureFirewall();

        if (NoStart) Log("Sunucu başlatılmadı (--baslatma).");
        else StartServer();

        // Warnings are collected throughout and written to the log together at the end, so the
        // caller can also show them.
        foreach (string w in Warnings) Log("Uyarı: " + w);
        Step("Kurulum tamamlandı.");
    }

    // A package copied without its program folder, or an arbitrary folder, must not start an install.
    void CheckSource()
    {
        // Paths are relative to the program folder; the list covers what Run copies and later
        // checks for.
        string[] required = { @"app\server.mjs", @"app\manifest.json", @"runtime\node.exe", "Mola.exe", "Mola-Sunucu.cmd", "Mola-Durdur.cmd", "Mola-Kaldir.exe" };
        try
        {
            int deep = 0;
            foreach (string f in Directory.GetFiles(Program, "*", SearchOption.AllDirectories))
                deep = Math.Max(deep, f.Length - Program.TrimEnd('\\').Length);
            // For example, a 200-character target with a 50-character deepest suffix gives 250,
            // which is at least 248, and the install stops with LongPath before any file is
            // written.
            if (Program.TrimEnd('\\').Length + deep >= 248 || Target.Length + deep >= 248)
                throw new PathTooLongException();
        }
        catch (PathTooLongException) { throw new InstallError(LongPath); }
        catch (DirectoryNotFoundException) { }

        foreach (string file in required)
            if (!File.Exists(Path.Combine(Program, file)))
                throw new InstallError("Kurulum dosyaları eksik (program\\" + file + " yok).\n\n\"Mola Kurulum.exe\" ile \"program\" klasörü yan yana olmalı. Windows klasörünün tamamını kopyalayın; ZIP içindeyse önce dışarı çıkarın.");
    }

    void CheckTarget()
    {
        string target = Target;
        // Only the program path is normalized, because Target is compared as the caller set it.
        string program = Normalize(Program);
        string root = Path.GetPathRoot(target).TrimEnd('\\');

        // GetPathRoot("D:\") gives "D:\", trimmed to "D:", which equals the trimmed target, so a
        // bare drive is refused.
        if (root.Equals(target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new InstallError("Bir sürücünün kökü seçilemez (" + target + "). İçinde bir klasör seçin, örneğin " + Path.Combine(target, "Mola") + ".");
        if (Inside(target, program))
            throw new InstallError("Mola, kurulum paketinin \"program\" klasörüne kurulamaz. Başka bir klasör seçin.");
        // An app folder counts as foreign only when it is non-empty and has no manifest.json;
        // Mirror would otherwise delete its unknown content.
        if (Directory.Exists(Path.Combine(target, "app")) && !File.Exists(Path.Combine(target, @"app\manifest.json")) && Directory.GetFileSystemEntries(Path.Combine(target, "app")).Length > 0)
            throw new InstallError("Seçilen klasörde Mola'ya ait olmayan bir \"app\" klasörü var (" + target + "). Boş ya da yeni bir klasör seçin.");
        // Same test for runtime, keyed on node.exe.
        if (Directory.Exists(Path.Combine(target, "runtime")) && !File.Exists(Path.Combine(target, @"runtime\node.exe")) && Directory.GetFileSystemEntries(Path.Combine(target, "runtime")).Length > 0)
            throw new InstallError("Seçilen klasörde Mola'ya ait olmayan bir \"runtime\" klasörü var (" + target + "). Boş ya da yeni bir klasör seçin.");
    }

    // Report what runs now and let the caller choose. "vazgec" stops everything.
    Running PrepareUpdate(int port)
    {
        // Inspect decides whether the running process may be called at all; its counts feed the
        // Choose prompt.
        Running info = Inspect(port);
        Log("Çalışan Mola bulundu (port " + port + ", " + (info.Trusted ? "bu kuruluma ait" : "yanıt vermiyor") + ")" + (info.OpenAccounts >= 0 ? ": " + info.OpenAccounts + " açık masa/hesap, " + info.PendingOrders + " bekleyen sipariş." : "."));

        string choice = Choose(info); // kapanis | simdi | vazgec
        Log("Seçim: " + (choice == "kapanis" ? "kapanışta güncelle" : choice == "simdi" ? "şimdi güncelle" : "vazgeç"));
        // Throwing here leaves the running Mola untouched, because nothing has been stopped or
        // copied yet.
        if (choice == "vazgec") throw new InstallCancelled("Güncelleme yapılmadı; Mola çalışmaya devam ediyor.");

        string note;
        // The backup is attempted for every choice, so the kapanis path also has a fresh backup
        // before it waits.
        bool safe = Backup(info, port, out note);
        if (choice == "kapanis")
        {
            Waiting = true;
            try
            {
                Step("Mola kapatılınca güncelleme kendiliğinden başlar…");
                // Polls every 2 seconds until no process from this folder runs; Cancelled is
                // checked before each sleep, so a cancel takes effect within about 2 seconds.
                while (Local.OurNodes(Target).Count > 0)
                {
                    if (Cancelled) throw new InstallCancelled("Güncelleme yapılmadı; Mola çalışmaya devam ediyor.");
                    Thread.Sleep(2000);
                }
            }
            finally { Waiting = false; }
            Log("Mola kapatıldı; güncelleme başlıyor.");
            info.Trusted = false; // Already shut down; nothing to wait for on our side.
        }
        else if (!safe && !Confirm("Güncelleme öncesi yedek alınamadı: " + note + "\n\nVerileriniz güncellemede korunur ve son otomatik yedek duruyor. Yine de şimdi güncellensin mi?"))
        {
            throw new InstallCancelled("Güncelleme yapılmadı; Mola çalışmaya devam ediyor.");
        }
        // Set only once the update is certain to continue; every cancel path throws before this
        // line.
        Updated = true;
        return info;
    }

    // Trusted only if the process on the port belongs to this folder; the HTTP answer is extra detail only.
    Running Inspect(int port)
    {
        Running info = new Running();
        int pid = Local.ListenerPid(port);
        // Trust depends only on the listening process's identity, so a foreign program on the same
        // port is never sent the key.
        info.Trusted = pid > 0 && Local.Mine(Target, pid);

        string body;
        // Three-second timeout; any status but 200 leaves both counts at -1.
        if (info.Trusted && Local.Call("GET", "http://127.0.0.1:" + port + "/api/desktop/activity", Local.Key(Target), 3000, out body) == 200)
        {
            info.OpenAccounts = Local.Number(body, "openAccounts");
            info.PendingOrders = Local.Number(body, "pendingOrders");
        }
        return info;
    }

    // A backup taken directly before replacing runs. True only if Mola answered with a complete backup record.
    bool Backup(Running info, int port, out string note)
    {
        note = "";
        // An untrusted or absent server is never sent a backup request.
        if (!info.Trusted)
        {
            note = "çalışan Mola yanıt vermiyor";
            Log("Güncelleme öncesi yedek alınamadı: " + note + ".");
            return false;
        }
        Step("Güncelleme öncesi yedek alınıyor…");
        string body;
        // Allows up to 900000 ms, which is 15 minutes, because the server does the whole backup
        // before answering.
        int status = Local.Call("POST", "http://127.0.0.1:" + port + "/api/desktop/backup", Local.Key(Target), 900000, out body);
        // Success needs both status 200 and "lastError": null in the JSON body; a 200 answer
        // carrying an error string counts as failure.
        if (status == 200 && Regex.IsMatch(body, "\"lastError\"\\s*:\\s*null"))
        {
            Log("Güncelleme öncesi yedek alındı.");
            return true;
        }
        Match m = Regex.Match(body, "\"(?:message|lastError)\"\\s*:\\s*\"([^\"]*)\"");
        // Status 0 is read as no answer; otherwise the note is the server's message or lastError
        // text, or else the bare status, for example "yanıt 500".
        note = status == 0 ? "Mola yanıt vermedi" : (m.Success ? m.Groups[1].Value : "yanıt " + status);
        Log("Güncelleme öncesi yedek alınamadı: " + note + ".");
        return false;
    }

    // Close the running Mola: visible Mola window first, then try an orderly server shutdown, then "Mola-Durdur.cmd",
    // then terminate processes that still run from this folder. Only this copy's processes are touched.
    void StopRunning(int port, Running info)
    {
        // Windows are closed before the process count is checked, so an open window cannot keep
        // files locked during the copy.
        int closed = Browser.Close(Target);
        if (closed > 0) Log("Mola penceresi kapatıldı.");

        // With no server running, only leftover processes from the folder are cleared.
        if (Local.OurNodes(Target).Count == 0) { KillLeftovers(); return; }
        Step("Çalışan Mola durduruluyor…");

        string body;
        // The shutdown request is sent only to a trusted server; after kapanis, PrepareUpdate has
        // cleared Trusted, so this step is skipped.
        if (info != null && info.Trusted && Local.Call("POST", "http://127.0.0.1:" + port + "/api/desktop/shutdown", Local.Key(Target), 5000, out body) == 200)
        {
            // Waits up to 60 × 250 ms, which is 15 seconds, for the server to exit by itself.
            for (int i = 0; i < 60 && Local.OurNodes(Target).Count > 0; i++) Thread.Sleep(250);
            Log(Local.OurNodes(Target).Count == 0 ? "Sunucu kendisi kapandı." : "Sunucu 15 sn içinde kapanmadı.");
        }
        string stopper = Path.Combine(Target, "Mola-Durdur.cmd");
        if (Local.OurNodes(Target).Count > 0 && File.Exists(stopper))
            RunHidden("cmd.exe", "/d /c \"\"" + stopper + "\"\"", 30000);
        // Gives the script up to 40 × 250 ms, which is 10 seconds, before the forced kill below.
        for (int i = 0; i < 40 && Local.OurNodes(Target).Count > 0; i++) Thread.Sleep(250);
        KillLeftovers();
    }

    void KillLeftovers()
    {
        // Looks at node processes and at the launcher's process name, which is the file name of
        // AppStrings.Launcher without its extension.
        foreach (string name in new[] { "node", Path.GetFileNameWithoutExtension(AppStrings.Launcher) })
            foreach (Process process in Process.GetProcessesByName(name))
                using (process)
                {
                    string path = Local.ImagePath(process.Id);
                    // Only processes whose image lies under Target are killed; Inside's trailing
                    // backslash keeps a sibling such as "C:\Mola2" safe when the target is
                    // "C:\Mola"; an unreadable path is skipped.
                    if (path == null || !Inside(path, Target)) continue;
                    // A process that cannot be killed is only logged, and the copy then meets the
                    // lock through CopyFile's retries.
                    try { process.Kill(); process.WaitForExit(5000); Log("Durduruldu: " + path + " (" + process.Id + ")"); }
                    catch (Exception e) { Log("Durdurulamadı: " + path + ": " + e.Message); }
                }
    }

    // --- Firewall ---

    // Adds or repairs the private-network rule for this folder's node.exe when tablets reach Mola over the LAN.
    void EnsureFirewall()
    {
        // AppStrings.FirewallOnlyWithLan selects which setting is checked: MERKEZ_LAN must be "1"
        // in that mode, and in the other mode only MOLA_LAN=0 skips the rule.
        if (AppStrings.FirewallOnlyWithLan && !Lan())
        {
            Log("Güvenlik duvarı izni gerekmiyor (Merkez yalnız bu bilgisayardan erişilir; MERKEZ_LAN yok).");
            return;
        }
        if (!AppStrings.FirewallOnlyWithLan && Local.Setting(Target, "MOLA_LAN") == "0")
        {
            Log("Güvenlik duvarı izni gerekmiyor (ayarlar.cmd: MOLA_LAN=0, yalnız bu bilgisayar).");
            return;
        }
        string node = Local.Node(Target);
        List<Firewall.Rule> rules = Firewall.Inbound(node);
        // An unreadable rule list counts as needing a rule but adds no warning, because the method
        // returns before the warning step.
        if (rules == null) { Log("Güvenlik duvarı kuralları okunamadı."); FirewallNeeded = true; return; }
        // An existing exact "Mola" rule is enough; other rules for the same program are listed and
        // then planned for repair.
        if (Firewall.Exact(rules, "Mola"))
        {
            Log("Güvenlik duvarı: \"Mola\" kuralı zaten var (özel ağ).");
            FirewallAdded = true;
            return;
        }
        foreach (Firewall.Rule rule in rules)
            Log("Güvenlik duvarı: bu program için " + Firewall.Describe(rule) + " kuralı var; düzeltilecek.");
        FirewallNeeded = true;
        if (IsAdmin())
        {
            Step("Güvenlik duvarı izni ekleniyor…");
            // Already elevated, so the rule is written in this process; false means a real change,
            // not a dry run.
            FirewallAdded = SetFirewall(false);
        }
        else if (MayElevate)
        {
            Step("Güvenlik duvarı izni için Windows onay istiyor…");
            // Starts an elevated copy in the firewall repair mode for this target; by the code
            // below, exit code 0 means added and 3 means the Windows prompt was declined.
            int code = Firewall.Elevated("--guvenlik-duvari --hedef \"" + Target + "\"", Owner);
            FirewallAdded = code == 0;
            FirewallDeclined = code == 3;
            Log("Güvenlik duvarı (yönetici olarak): " + (code == 3 ? "Windows onayı verilmedi" : code == 0 ? "izin eklendi" : "eklenemedi, çıkış kodu " + code));
        }
        else
        {
            Log("Yönetici değil (sessiz kurulum): güvenlik duvarı izni eklenmedi.");
        }
        // Any path that leaves no exact rule, including the silent non-admin case, ends in one
        // warning naming whether consent was refused.
        if (!FirewallAdded)
            Warnings.Add((FirewallDeclined ? "Güvenlik duvarı izni verilmedi. " : "Güvenlik duvarı izni eklenemedi. ")
                         + AppStrings.FirewallHint);
    }

    bool Lan()
    {
        // The settings file wins; the environment variable is read only when the setting is empty,
        // and only "1" turns LAN on.
        string value = Local.Setting(Target, "MERKEZ_LAN");
        if (value.Length == 0) value = Environment.GetEnvironmentVariable("MERKEZ_LAN") ?? "";
        return value == "1";
    }

    // Shared by the installer (elevated) and the "--guvenlik-duvari" repair mode; requires administrator.
    public bool SetFirewall(bool dry)
    {
        string node = Local.Node(Target);
        List<Firewall.Rule> rules = Firewall.Inbound(node);
        if (rules == null) { Log("Güvenlik duvarı kuralları okunamadı."); return false; }
        // Plans the commands that leave an exact "Mola" rule for this node.exe, given the rules
        // already present.
        List<string> commands = Firewall.Plan(node, "Mola", rules, true);

        // A dry run prints the current rules and the plan, and the commands below are passed to
        // Run with the dry flag set.
        if (dry)
        {
            Firewall.Print("DENEME: hiçbir şey değiştirilmez. Program: " + node + "  Yönetici: " + (IsAdmin() ? "evet" : "hayır"));
            Firewall.Print("Bu program için gelen bağlantı kuralları: " + (rules.Count == 0 ? "yok" : ""));
            foreach (Firewall.Rule rule in rules) Firewall.Print("  " + Firewall.Describe(rule) + "  " + rule.Program);
            Firewall.Print(commands.Count == 0 ? "Değişiklik gerekmiyor." : "Çalıştırılacak komutlar:");
        }

        // The callback differs only in where each command line goes: in a dry run it is both
        // printed and logged, otherwise only logged.
        Firewall.Run(commands, dry, dry
                     ? (Action<string>)delegate (string line) { Firewall.Print("  " + line); Log("Güvenlik duvarı (deneme): " + line); }
                     : delegate (string line) { Log("Güvenlik duvarı: " + line); });

        // A dry run reports success without checking the result, since nothing was meant to
        // change.
        if (dry) return true;
        // Reads the rules again so the result reflects the actual firewall state and not the
        // commands' exit codes.
        bool ok = Firewall.Exact(Firewall.Inbound(node), "Mola");
        Log("Güvenlik duvarı kuralı (" + node + "): " + (ok ? "hazır" : "kurulamadı"));
        return ok;
    }

    // --- Start ---

    void StartServer()
    {
        Step("Mola başlatılıyor…");
        // Mola.exe --arkaplan gets up to 2 minutes; a timeout returns -1 and falls into the
        // generic failure warning.
        int code = RunHidden(Path.Combine(Target, "Mola.exe"), "--arkaplan", 120000);
        Started = code == 0;
        Log("Sunucu: " + (code == 0 ? "çalışıyor" : code == 2 ? "başlatılamadı, bağlantı noktası başka bir programda" : "başlatılamadı, çıkış kodu " + code));
        // Exit code 2 is the port-in-use case, and its warning names the port read from the
        // target's settings.
        if (code == 2)
            Warnings.Add("Mola başlatılamadı: " + Local.Port(Target) + " numaralı bağlantı noktasını başka bir program kullanıyor. Mola'yı açınca ne yapılacağı yazar.");
        else if (code != 0)
            Warnings.Add("Mola başlatılamadı. Ayrıntılar: " + Path.Combine(Target, "logs\\sunucu.log"));
    }

    // --- File and shortcut helpers ---

    static bool Inside(string path, string folder)
    {
        // Both sides get one trailing backslash, so "C:\Mola\app" is inside "C:\Mola", while
        // "C:\Molax" is not.
        string p = path.TrimEnd('\\') + "\\", f = folder.TrimEnd('\\') + "\\";
        return p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }

    static bool IsKept(string name)
    {
        foreach (string kept in Kept) if (name.Equals(kept, StringComparison.OrdinalIgnoreCase)) return true;
        // Besides the fixed names, any entry ending in .anahtar or containing "-tasima-oncesi-" is
        // kept.
        return name.EndsWith(".anahtar", StringComparison.OrdinalIgnoreCase)
               || name.IndexOf("-tasima-oncesi-", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static int CountFiles(string dir)
    {
        // Throws if the folder is missing; CheckSource has already required app and runtime to
        // exist.
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length;
    }

    // Makes the target folder an exact copy of the source program folder; kept entries (data, backups, logs) stay.
    void Mirror(string source, string target, int[] done, int total)
    {
        // A file where a folder is expected is removed first; otherwise CreateDirectory would
        // fail.
        if (File.Exists(target)) DeleteFile(target);
        Directory.CreateDirectory(target);
        HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Subfolders are handled first, depth-first, and every source name is added to keep so the
        // cleanup pass below spares it.
        foreach (string dir in Directory.GetDirectories(source))
        {
            string name = Path.GetFileName(dir);
            keep.Add(name);
            Mirror(dir, Path.Combine(target, name), done, total);
        }
        foreach (string file in Directory.GetFiles(source))
        {
            string name = Path.GetFileName(file);
            keep.Add(name);
            string dest = Path.Combine(target, name);
            // A folder where a file is expected is deleted so the copy can replace it.
            if (Directory.Exists(dest)) DeleteDirectory(dest);
            FileInfo src = new FileInfo(file), hedef = new FileInfo(dest);
            // Copied when missing or when size or write time differ.
            if (!hedef.Exists || src.Length != hedef.Length || src.LastWriteTimeUtc != hedef.LastWriteTimeUtc)
                CopyFile(file, dest);
            done[0]++;
            // Reports every 40th file and the last one; for example, with total 400, file 40 shows
            // 10% and file 400 shows 100%.
            if (done[0] % 40 == 0 || done[0] == total)
                Progress("Dosyalar kopyalanıyor… " + (total > 0 ? done[0] * 100 / total : 100) + "%");
        }
        // Anything in the target that the source lacks is deleted, unless it is a kept name; for
        // example, a "veri" folder survives at any depth.
        foreach (string hedef in Directory.GetFileSystemEntries(target))
        {
            string name = Path.GetFileName(hedef);
            if (keep.Contains(name) || IsKept(name)) continue;
            if (Directory.Exists(hedef)) DeleteDirectory(hedef);
            else DeleteFile(hedef);
        }
    }

    static void CopyFile(string from, string to)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                // Clears read-only and other attributes that would make the overwrite fail.
                if (File.Exists(to)) File.SetAttributes(to, FileAttributes.Normal);
                File.Copy(from, to, true);
                break;
            }
            catch (PathTooLongException) { throw; }
            catch (IOException) { if (attempt >= 20) throw; Thread.Sleep(500); }
            catch (UnauthorizedAccessException) { if (attempt >= 20) throw; Thread.Sleep(500); }
        }
    }

    static void DeleteFile(string path)
    {
        if (!File.Exists(path)) return;
        // Same retry pattern as CopyFile, with 10 attempts or about 5 seconds.
        for (int attempt = 1; ; attempt++)
        {
            try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); break; }
            catch (PathTooLongException) { throw; }
            catch (IOException) { if (attempt >= 10) throw; Thread.Sleep(500); }
            catch (UnauthorizedAccessException) { if (attempt >= 10) throw; Thread.Sleep(500); }
        }
    }

    static void DeleteDirectory(string path)
    {
        foreach (string file in Directory.GetFiles(path)) DeleteFile(file);
        foreach (string dir in Directory.GetDirectories(path)) DeleteDirectory(dir);
        // Non-recursive delete: the folder is already empty after the loops above, and the files
        // went through DeleteFile's retries.
        Directory.Delete(path, false);
    }

    static int RunHidden(string file, string arguments, int timeout)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        // A rooted program runs in its own folder; a bare name such as "cmd.exe" keeps the current
        // directory.
        if (Path.IsPathRooted(file)) psi.WorkingDirectory = Path.GetDirectoryName(file);
        using (Process process = Process.Start(psi))
        {
            // On timeout the process is killed, errors from an already exited process are ignored,
            // and -1 is returned in place of an exit code.
            if (!process.WaitForExit(timeout)) { try { process.Kill(); } catch (Exception) { } return -1; }
            return process.ExitCode;
        }
    }

    // Shortcuts are written through WScript.Shell by late binding.
    void MakeShortcuts()
    {
        string exe = Path.Combine(Target, "Mola.exe");
        string name = "Mola.lnk";
        try
        {
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name);
            Shortcut(programs, exe, "");
            Identity(programs);
            // The uninstall shortcut passes --kayit-adi only for a non-default KeyName, so the
            // right install record is removed.
            Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Mola'yı kaldır.lnk"),
                     Path.Combine(Target, "Mola-Kaldir.exe"), KeyName == "Mola" ? "" : "--kayit-adi " + KeyName);
            if (Desktop)
            {
                string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
                Shortcut(desktop, exe, "");
                Identity(desktop);
            }
            string startup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), name);
            // When the start option is off, an old startup shortcut is removed so an update can
            // switch autostart off.
            if (Startup)
            {
                Shortcut(startup, exe, "--arkaplan");
            }
            else if (File.Exists(startup))
            {
                DeleteFile(startup);
                Log("Başlangıç kısayolu kaldırıldı (\"Bilgisayar açılınca başlat\" seçilmedi).");
            }
        }
        catch (Exception e)
        {
            Warnings.Add("Simgeler eklenemedi (" + Inner(e).Message + "). Mola'yı " + exe + " dosyasından açabilirsiniz.");
        }
    }

    void Shortcut(string path, string exe, string arguments)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Passing true makes a missing WScript.Shell throw at once instead of returning null.
        Type type = Type.GetTypeFromProgID("WScript.Shell", true);
        object shell = Activator.CreateInstance(type);
        // CreateShortcut returns an object whose properties are set below; nothing is written
        // until Save.
        object link = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type lt = link.GetType();
        lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { exe });
        lt.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] { arguments });
        lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Target });
        lt.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { AppStrings.Description });
        // ",0" selects the first icon inside Mola.exe.
        lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { exe + ",0" });
        lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        Log("Kısayol: " + path);
    }

    void Identity(string link)
    {
        // The taskbar tag is written only to the Start menu and desktop shortcuts; a failure is
        // logged, not thrown.
        Log(Taskbar.TagShortcut(link, Target, null) ? "Görev çubuğu kimliği: " + Taskbar.Id(Target) + " (" + Path.GetFileName(link) + ")" : "Görev çubuğu kimliği yazılamadı: " + link);
    }

    public static Exception Inner(Exception e)
    {
        // Unwraps one level, which is enough for the TargetInvocationException that InvokeMember
        // wraps around COM errors.
        return (e is TargetInvocationException) && e.InnerException != null ? e.InnerException : e;
    }

    // Writes accumulated log lines into the target; returns where it was written or null.
    public string SaveLog()
    {
        string text;
        // The buffer is cleared as it is read, so later calls append only new lines and do not
        // repeat lines already saved.
        lock (log) { text = log.ToString(); log.Clear(); }
        try
        {
            string dir = Path.Combine(Target, "logs");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "kurulum.log");
            File.AppendAllText(file, text + Environment.NewLine, Encoding.UTF8);
            return file;
        }
        catch (Exception)
        {
            // Target may be unwritable; keep a copy under %TEMP% so a failed install can still be diagnosed.
            try
            {
                // If the temp folder also fails, the method returns null and the lines are lost,
                // because the buffer was already cleared.
                string file = Path.Combine(Path.GetTempPath(), "Mola-kurulum.log");
                File.AppendAllText(file, text + Environment.NewLine, Encoding.UTF8);
                return file;
            }
            catch (Exception) { return null; }
        }
    }

    public void LogFailure(Exception e)
    {
        Log((Inner(e) is InstallCancelled ? "" : "Hata: ") + Describe(e));
        // Stack traces are logged only for unexpected exceptions; known install errors have
        // complete messages already.
        if (!(Inner(e) is InstallError) && !(Inner(e) is InstallCancelled) && !(Inner(e) is PathTooLongException)) Log(Inner(e).ToString());
    }

    // Mola needs 64-bit Windows 10 or 11; nothing else may be written for an unsupported machine.
    public static string UnsupportedSystem()
    {
        if (!Environment.Is64BitOperatingSystem)
            return "Mola 64 bit Windows 10 ya da 11 ister; bu bilgisayarda 32 bit Windows var.\n\nBu bilgisayara kurulamaz. Mola ekibiyle görüşün.";
        object major = null;
        try
        {
            // CurrentMajorVersionNumber is a DWORD, which is read as int; if it is missing or of
            // another type, the system is treated as older than 10.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if (key != null) major = key.GetValue("CurrentMajorVersionNumber");
        }
        catch (Exception) { }
        if (!(major is int) || (int)major < 10)
            return "Mola Windows 10 ya da 11 ister; bu bilgisayarda daha eski bir Windows var (Windows 7 / 8).\n\nWindows'u güncelleyin ya da Mola ekibiyle görüşün.";
        return null;
    }

    public static string Describe(Exception e)
    {
        e = Inner(e);
        if (e is InstallError || e is InstallCancelled) return e.Message;
        // Checked before IOException because PathTooLongException derives from it and must get the
        // long-path message.
        if (e is PathTooLongException) return LongPath;
        if (e is UnauthorizedAccessException) return "Klasöre yazma izni yok: " + e.Message + "\n\nBaşka bir klasör seçin ya da açık Mola pencerelerini kapatıp yeniden deneyin.";
        if (e is IOException) return "Dosyalar kopyalanamadı: " + e.Message + "\n\nMola açıksa şeritteki \"Kapat\" ile kapatın, diskte yer olduğundan emin olun ve yeniden deneyin.";
        return "Beklenmeyen hata: " + e.Message;
    }
}
