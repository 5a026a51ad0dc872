/*
 * Exercises the uninstaller's command-line behaviour through a Machine fixture. Each test installs
 * or creates folders, runs Remove with an option string, and checks the exit code, stored entries,
 * the temp log and the firewall rules. xUnit builds a new instance for each test, so every test
 * gets its own Machine, which is disposed afterward.
 */
using System;
using System.IO;
using Xunit;

public class UninstallerTests : IDisposable
{
    readonly Machine m = new Machine();

    public void Dispose()
    {
        m.Dispose();
    }

    string TempLog()
    {
        string file = Path.Combine(m.Home, "tmp", "Mola-kaldirma.log");
        // A missing log yields an empty string, so a Contains assertion fails cleanly instead of
        // throwing.
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    [Fact]
    public void RegisterWritesTheNamedEntryOnlyForAnInstalledFolder()
    {
        string folder = m.Install("Mola");
        Assert.Equal(0, m.Remove("--kaydet --hedef \"" + folder + "\" --kayit-adi Kasa-2"));
        // TrimEnd('/') lets a stored location with a trailing slash still match the folder.
        Assert.Equal(folder, m.Entry("Kasa-2", "InstallLocation").TrimEnd('/'));
        Assert.Equal("Mola (Kasa-2)", m.Entry("Kasa-2", "DisplayName"));
        Assert.EndsWith("Mola-Kaldir.exe\" --kayit-adi Kasa-2 --sessiz", m.Entry("Kasa-2", "QuietUninstallString"));

        string empty = m.Folder("Bos");
        Directory.CreateDirectory(empty);
        // A folder without an installation must exit 1, log the reason and create no entry.
        Assert.Equal(1, m.Remove("--kaydet --hedef \"" + empty + "\" --kayit-adi Bos"));
        Assert.Contains("Bu klasörde Mola kurulumu bulunamadı", TempLog());
        Assert.Null(m.Entry("Bos", "InstallLocation"));
    }

    [Fact]
    public void SilentOptionErrorsExitOneWithTheMessageInTheLog()
    {
        // Each case pairs an argument string with text expected in the log after exit code 1.
        string[][] cases =
        {
            new[] { "--sessiz --bilinmeyen", "Bilinmeyen seçenek: --bilinmeyen" },
            new[] { "--sessiz --kayit-adi \"Mola 2\"", "Kayıt adı yalnız harf, rakam, - ve _ içerebilir: Mola 2" },
            new[] { "--sessiz --dene", "--dene yalnız --guvenlik-duvari-temizle ile kullanılır." },
        };
        foreach (string[] c in cases)
        {
            Assert.Equal(1, m.Remove(c[0]));
            Assert.Contains(c[1], TempLog());
        }
    }

    [Fact]
    public void FirewallCleaningRemovesEveryRuleForTheFolderOnly()
    {
        string folder = m.Install("Mola");
        string node = folder + "/runtime/node.exe";
        // This disabled blocking rule targets the installed node.exe, while the next rule points
        // elsewhere and must survive.
        m.Netsh("add rule name=\"Mola eski\" dir=in action=block program=\"" + node + "\" enable=no profile=public");
        m.Netsh("add rule name=\"Başka\" dir=in action=allow program=\"/opt/baska/node.exe\" enable=yes profile=private");
        string before = m.Rules();

        // With --dene the rule is listed and the delete command printed, yet the rule set stays
        // unchanged.
        Assert.Equal(0, m.Remove("--guvenlik-duvari-temizle --dene --hedef \"" + folder + "\""));
        Assert.Contains("\"Mola eski\" (engelle, ortak, kapalı)", m.Output);
        Assert.Contains("netsh advfirewall firewall delete rule name=\"Mola\" dir=in", m.Output);
        Assert.Equal(before, m.Rules());

        Assert.Equal(0, m.Remove("--guvenlik-duvari-temizle --hedef \"" + folder + "\""));
        // Only the unrelated rule remains, shown as a tab-separated line.
        Assert.Equal("Başka\tYes\tIn\tPrivate\tAllow\t/opt/baska/node.exe\n", m.Rules());
        Assert.Contains("bu klasörün bütün kuralları silindi", Machine.Log(folder));
    }
}
