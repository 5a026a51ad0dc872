using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class InstallerTests : IDisposable
{
    readonly Machine m = new Machine();

    public void Dispose()
    {
        m.Dispose();
    }

    static string Node(string folder)
    {
        return folder + "/runtime/node.exe";
    }

    [Fact]
    public void SilentInstallCopiesRegistersAndAllowsTheFolder()
    {
        string folder = m.Install("Mola");
        foreach (string file in new[] { "app/server.mjs", "app/manifest.json", "runtime/node.exe", "Mola.exe", "Mola-Sunucu.cmd", "Mola-Durdur.cmd", "Mola-Kaldir.exe" })
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        Assert.Contains("Kurulum tamamlandı.", Machine.Log(folder));
        Assert.Equal(folder, m.Entry("Mola", "InstallLocation").TrimEnd('/'));
        Assert.Equal("Mola\tYes\tIn\tPrivate\tAllow\t" + Node(folder) + "\n", m.Rules());
    }

    [Fact]
    public void SilentInstallAddsNoRuleWhenMolaStaysOnThisComputer()
    {
        string folder = m.Folder("Mola");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "ayarlar.cmd"), "@echo off\r\nset MOLA_LAN=0\r\n");
        Assert.Equal(0, m.Setup("--sessiz --hedef \"" + folder + "\" --kisayolsuz --baslatma"));
        Assert.Contains("MOLA_LAN=0", Machine.Log(folder));
        Assert.Equal("", m.Rules());
    }

    [Fact]
    public void ReinstallKeepsDataAndDropsWhatThePackageNoLongerHas()
    {
        string folder = m.Install("Mola");
        Directory.CreateDirectory(Path.Combine(folder, "veri"));
        File.WriteAllText(Path.Combine(folder, "veri", "mola.db"), "satışlar");
        Directory.CreateDirectory(Path.Combine(folder, "backups"));
        File.WriteAllText(Path.Combine(folder, "backups", "yedek.zip"), "yedek");
        File.WriteAllText(Path.Combine(folder, "app", "eski.js"), "eski sürüm");
        m.Install("Mola");
        Assert.Equal("satışlar", File.ReadAllText(Path.Combine(folder, "veri", "mola.db")));
        Assert.True(File.Exists(Path.Combine(folder, "backups", "yedek.zip")));
        Assert.False(File.Exists(Path.Combine(folder, "app", "eski.js")));
        Assert.True(File.Exists(Path.Combine(folder, "app", "server.mjs")));
    }

    [Fact]
    public void SilentOptionErrorsExitOneWithTheMessageInTheLog()
    {
        string[][] cases =
        {
            new[] { "--bilinmeyen", "Bilinmeyen seçenek: --bilinmeyen" },
            new[] { "--kayit-adi \"Mola 2\"", "Kayıt adı yalnız harf, rakam, - ve _ içerebilir: Mola 2" },
            new[] { "--dene", "--dene yalnız --guvenlik-duvari ile kullanılır." },
        };
        foreach (string[] c in cases)
        {
            string folder = m.Folder(Guid.NewGuid().ToString("N"));
            Assert.Equal(1, m.Setup("--sessiz --hedef \"" + folder + "\" " + c[0]));
            Assert.Contains(c[1], Machine.Log(folder));
        }
    }

    [Fact]
    public void InstallRefusesAMissingProgramFolderAndAForeignAppFolder()
    {
        string package = m.Folder("yarim");
        Directory.CreateDirectory(package);
        File.Copy(Path.Combine(Machine.Package, "Mola Kurulum.exe"), Path.Combine(package, "Mola Kurulum.exe"));
        string folder = m.Folder("Mola");
        Assert.Equal(1, m.Run(Path.Combine(package, "Mola Kurulum.exe"), "--sessiz --hedef \"" + folder + "\""));
        Assert.Contains("Kurulum dosyaları eksik (program\\app\\server.mjs yok)", Machine.Log(folder));

        string foreign = m.Folder("Baska");
        Directory.CreateDirectory(Path.Combine(foreign, "app"));
        File.WriteAllText(Path.Combine(foreign, "app", "index.html"), "başka bir program");
        Assert.Equal(1, m.Setup("--sessiz --hedef \"" + foreign + "\""));
        Assert.Contains("Mola'ya ait olmayan bir \"app\" klasörü var", Machine.Log(foreign));
        Assert.False(File.Exists(Path.Combine(foreign, "Mola.exe")));
    }

    [Fact]
    public void FirewallModeReplacesWrongRulesWithThePrivateRule()
    {
        // The install's exact rule stays beside a wrong one of the same name, which netsh can
        // delete only together with it.
        string folder = m.Install("Mola");
        m.Netsh("add rule name=\"Mola\" dir=in action=block program=\"" + Node(folder) + "\" enable=yes profile=private");
        m.Netsh("add rule name=\"Mola eski\" dir=in action=allow program=\"" + Node(folder) + "\" enable=yes profile=public");
        m.Netsh("add rule name=\"Başka\" dir=in action=allow program=\"/opt/baska/node.exe\" enable=yes profile=any");
        string before = m.Rules();

        Assert.Equal(0, m.Setup("--guvenlik-duvari --dene --hedef \"" + folder + "\""));
        Assert.Contains("netsh advfirewall firewall delete rule name=\"Mola eski\"", m.Output);
        Assert.Contains("netsh advfirewall firewall add rule name=\"Mola\" dir=in action=allow", m.Output);
        Assert.Equal(before, m.Rules());

        Assert.Equal(0, m.Setup("--guvenlik-duvari --hedef \"" + folder + "\""));
        Assert.Equal("Başka\tYes\tIn\tDomain,Private,Public\tAllow\t/opt/baska/node.exe\n" +
            "Mola\tYes\tIn\tPrivate\tAllow\t" + Node(folder) + "\n", m.Rules());
    }

    // Turkish Windows prints netsh's labels and values in Turkish, in the OEM code page 857.
    [Fact]
    public void FirewallReadsTurkishNetshOutput()
    {
        string folder = m.Folder("Mola");
        string fake = m.Folder("tr");
        Directory.CreateDirectory(fake);
        string listing =
            "\r\nKural Adı:                            Mola\r\n" + new string('-', 70) + "\r\n" +
            "Etkin:                                Evet\r\nYön:                                  Giriş\r\n" +
            "Profiller:                            Özel\r\nProgram:                              " + Node(folder) + "\r\n" +
            "Eylem:                                İzin Ver\r\n" +
            "\r\nKural Adı:                            Başka izin\r\n" + new string('-', 70) + "\r\n" +
            "Etkin:                                Hayır\r\nYön:                                  Giriş\r\n" +
            "Profiller:                            Etki Alanı,Ortak\r\nProgram:                              " + Node(folder) + "\r\n" +
            "Eylem:                                Engelle\r\nTamam.\r\n";
        File.WriteAllBytes(Path.Combine(fake, "liste.txt"), Encoding.GetEncoding(857).GetBytes(listing));
        File.WriteAllText(Path.Combine(fake, "netsh.exe"), "#!/bin/sh\ncat \"$(dirname \"$0\")/liste.txt\"\n");
        Process.Start("chmod", "+x \"" + Path.Combine(fake, "netsh.exe") + "\"").WaitForExit();

        m.Lang = "tr_TR.UTF-8";
        Assert.Equal(0, m.Setup("--guvenlik-duvari --dene --hedef \"" + folder + "\"", fake));
        // "Mola" is the exact rule, so the plan deletes only the other one and adds nothing.
        string log = Machine.Log(folder);
        Assert.Contains("delete rule name=\"Başka izin\" dir=in", log);
        Assert.DoesNotContain("name=\"Mola\"", log);
    }
}
