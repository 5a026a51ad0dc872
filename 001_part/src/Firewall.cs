/*
 * Reads and changes the Windows firewall's inbound rules for one program through netsh. Tablets
 * reach Mola over the private network, so the installer keeps one rule (allow, private profile
 * only) for the folder's node.exe and the uninstaller removes every inbound rule for it. Inbound
 * reads netsh's verbose listing, whose labels and values Windows prints in its display language
 * (Turkish or English here); Plan turns the rules found into netsh commands and Run carries them
 * out. Elevated starts this executable again as administrator, and Print writes the preview of a
 * dry run to the console the program was started from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal static class Firewall
{
    [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
    static extern bool AttachConsole(int process);

    public class Rule
    {
        public string Name = "";
        public string Program = "";
        public bool Enabled;
        public bool Inbound;
        public bool Allow;
        public bool Domain;
        public bool Private;
        public bool Public;
    }

    /// <summary>
    /// Set once Print has tried to attach to the parent's console, so it tries only once.
    /// </summary>
    static bool attached;

    /// <summary>
    /// Returns null when netsh could not be run or printed nothing; "no rules" is an empty list.
    /// </summary>
    public static List<Rule> Inbound(string program)
    {
        int code;
        string text = Netsh("advfirewall firewall show rule name=all dir=in verbose", out code);
        if (string.IsNullOrEmpty(text))
            return null;
        List<Rule> rules = new List<Rule>();
        Rule rule = null;
        foreach (string line in text.Split('\n'))
        {
            // The first colon ends the label; a program path keeps its own "C:" in the value.
            int colon = line.IndexOf(':');
            if (colon <= 0)
                continue;
            string label = Plain(line.Substring(0, colon));
            string value = line.Substring(colon + 1).Trim();
            string plain = Plain(value);
            if (label == "rule name" || label == "kural adi")
            {
                rule = new Rule();
                rule.Name = value;
                rules.Add(rule);
            }
            else if (rule == null)
                continue;
            else if (label == "enabled" || label == "etkin")
                rule.Enabled = plain == "yes" || plain == "evet";
            else if (label == "direction" || label == "yön")
                rule.Inbound = plain == "in" || plain == "giriş" || plain == "gelen";
            else if (label == "action" || label == "eylem")
                rule.Allow = plain == "allow" || plain == "izin ver";
            else if (label == "program")
                rule.Program = value;
            else if (label == "profiles" || label == "profiller")
                foreach (string part in plain.Split(','))
                {
                    string p = part.Trim();
                    bool any = p == "any" || p == "tümü" || p == "herhangi biri";
                    rule.Domain |= any || p == "domain" || p == "etki alani";
                    rule.Private |= any || p == "private" || p == "özel";
                    rule.Public |= any || p == "public" || p == "ortak" || p == "genel";
                }
        }
        return rules.FindAll(delegate(Rule r)
        {
            return Environment.ExpandEnvironmentVariables(r.Program).Equals(program, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Lower case with the Turkish dotted and dotless i read as a plain i, so the labels and values
    /// compare the same whichever way Windows capitalized them.
    /// </summary>
    static string Plain(string text)
    {
        return text.Trim().Replace('İ', 'i').Replace('ı', 'i').ToLowerInvariant();
    }

    static bool IsExact(Rule rule, string name)
    {
        return rule.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && rule.Enabled && rule.Inbound &&
            rule.Allow && rule.Private && rule.Domain == false && rule.Public == false;
    }

    public static bool Exact(List<Rule> rules, string name)
    {
        return rules != null && rules.Exists(delegate(Rule r) { return IsExact(r, name); });
    }

    public static string Describe(Rule rule)
    {
        List<string> profiles = new List<string>();
        if (rule.Domain)
            profiles.Add("etki alanı");
        if (rule.Private)
            profiles.Add("özel");
        if (rule.Public)
            profiles.Add("ortak");
        return "\"" + rule.Name + "\" (" + (rule.Allow ? "izin ver" : "engelle") + ", " +
            (profiles.Count == 0 ? "profil yok" : string.Join("/", profiles)) + ", " + (rule.Enabled ? "açık" : "kapalı") + ")";
    }

    /// <summary>
    /// netsh deletes by name, so a wrong rule that shares the exact rule's name takes that one with
    /// it; the exact rule is then added again after the deletions.
    /// </summary>
    public static List<string> Plan(string program, string name, List<Rule> rules, bool add)
    {
        List<string> commands = new List<string>();
        bool exact = add && Exact(rules, name);
        foreach (Rule rule in rules)
        {
            if (add && IsExact(rule, name))
                continue;
            string delete = "advfirewall firewall delete rule name=\"" + rule.Name + "\" dir=in program=\"" + program + "\"";
            if (commands.Contains(delete))
                continue;
            commands.Add(delete);
            if (rule.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                exact = false;
        }
        if (add && exact == false)
            commands.Add("advfirewall firewall add rule name=\"" + name + "\" dir=in action=allow program=\"" + program + "\" enable=yes profile=private");
        return commands;
    }

    public static void Run(List<string> commands, bool dry, Action<string> report)
    {
        foreach (string command in commands)
        {
            if (dry)
            {
                report("netsh " + command);
                continue;
            }
            int code;
            string output = Netsh(command, out code);
            report("netsh " + command + "  => " + (output == null ? "çalıştırılamadı" :
                string.Join(" ", output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim() + " (çıkış kodu " + code + ")"));
        }
    }

    /// <summary>
    /// Both programs are Windows GUI executables without a console of their own, so the first line
    /// attaches to the console of the process that started them.
    /// </summary>
    public static void Print(string line)
    {
        if (attached == false)
        {
            attached = true;
            try
            {
                AttachConsole(-1);
            }
            catch (Exception)
            {
            }
        }
        Console.WriteLine(line);
    }

    /// <summary>
    /// Windows asks for the administrator's consent over owner. Returns the exit code of the
    /// elevated run, or 3 when it could not be started or the consent was refused.
    /// </summary>
    public static int Elevated(string arguments, IntPtr owner)
    {
        try
        {
            ProcessStartInfo info = new ProcessStartInfo(Application.ExecutablePath, arguments);
            info.UseShellExecute = true;
            info.Verb = "runas";
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.ErrorDialogParentHandle = owner;
            using (Process p = Process.Start(info))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        catch (Exception)
        {
            return 3;
        }
    }

    /// <summary>
    /// Runs netsh without a window and decodes its output with the console's OEM code page. The
    /// output is read to the end before waiting, so a full pipe cannot block netsh. null when it
    /// could not be run.
    /// </summary>
    static string Netsh(string arguments, out int code)
    {
        code = -1;
        try
        {
            ProcessStartInfo info = new ProcessStartInfo("netsh.exe", arguments);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                if (p.WaitForExit(30000))
                    code = p.ExitCode;
                return output;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
