using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

// One test's machine: a fresh HOME (Mono's HKCU and the netsh stand-in's rules live there) and
// temp folder, the stand-ins on PATH, and the programs run under Mono from the try package.
public sealed class Machine : IDisposable
{
    public static readonly string Package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package");
    static readonly string Stubs = FindStubs();

    public readonly string Home = Path.Combine(Path.GetTempPath(), "mola-test-" + Guid.NewGuid().ToString("N"));
    public string Output = "";
    public string Lang = Environment.GetEnvironmentVariable("LANG");

    public Machine()
    {
        Directory.CreateDirectory(Path.Combine(Home, "tmp"));
    }

    static string FindStubs()
    {
        for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(Path.Combine(dir, "stubs")))
                return Path.Combine(dir, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    public string Folder(string name)
    {
        return Path.Combine(Home, name);
    }

    // Runs file (a program of the package, or a stand-in) with PATH led by path; keeps its standard output.
    public int Run(string file, string arguments, string path = null)
    {
        // Mono starts a managed .exe in a new runtime, as Setup starts Mola-Kaldir.exe.
        ProcessStartInfo info = new ProcessStartInfo(file, arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["TMPDIR"] = Path.Combine(Home, "tmp");
        info.EnvironmentVariables["PATH"] = (path ?? Stubs) + ":" + Environment.GetEnvironmentVariable("PATH");
        if (Lang != null) info.EnvironmentVariables["LANG"] = Lang;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Stubs, "registry");
        using (Process p = Process.Start(info))
        {
            Output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    public int Setup(string arguments, string path = null)
    {
        return Run(Path.Combine(Package, "Mola Kurulum.exe"), arguments, path);
    }

    public int Remove(string arguments)
    {
        return Run(Path.Combine(Package, "program", "Mola-Kaldir.exe"), arguments);
    }

    public string Install(string name)
    {
        string folder = Folder(name);
        if (Setup("--sessiz --hedef \"" + folder + "\" --kisayolsuz --baslatma") != 0)
            throw new Exception(Log(folder));
        return folder;
    }

    public void Netsh(string arguments)
    {
        Run(Path.Combine(Stubs, "netsh.exe"), "advfirewall firewall " + arguments);
    }

    // The netsh stand-in's store: one rule a line, name, enabled, direction, profiles, action, program.
    public string Rules()
    {
        string file = Path.Combine(Home, ".netsh-rules");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public static string Log(string folder)
    {
        string file = Path.Combine(folder, "logs", "kurulum.log");
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    // A value of HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\<key>, read from Mono's store.
    public string Entry(string key, string value)
    {
        string file = Path.Combine(Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall", key.ToLowerInvariant(), "values.xml");
        if (!File.Exists(file)) return null;
        return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == value).Select(v => v.Value).FirstOrDefault();
    }

    public void Dispose()
    {
        Directory.Delete(Home, true);
    }
}
