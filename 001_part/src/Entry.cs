/*
 * Parses the command line into a Remover and takes one of four paths. --kaydet writes the Apps
 * entry, --guvenlik-duvari-temizle only cleans (or with --dene previews) firewall rules, --sessiz
 * removes without a window, and with none of these the window is shown. Option and target errors
 * are logged, saved and shown in a message box only on the interactive path. The exit code is 0 on
 * success and 1 otherwise, and self-deletion is scheduled only after a completed removal.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static class Entry
{
    [STAThread]
    static int Main(string[] args)
    {
        Ui.DpiAware();
        bool silent = false;
        bool register = false;
        bool firewall = false;
        bool dry = false;
        Remover remover = new Remover();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Options are case-insensitive. An option that takes a value and comes last has
                // none, so it falls through to the unknown-option error.
                string a = args[i].ToLowerInvariant();
                if (a == "--sessiz")
                    silent = true;
                else if (a == "--verileri-sil")
                    remover.DeleteData = true;
                else if (a == "--kaydet")
                    register = true;
                else if (a == "--guvenlik-duvari-temizle")
                    firewall = true;
                else if (a == "--dene")
                    dry = true;
                else if (a == "--hedef" && i + 1 < args.Length)
                    remover.Target = args[++i];
                else if (a == "--kayit-adi" && i + 1 < args.Length)
                    remover.KeyName = args[++i];
                else
                    throw new RemoveError("Bilinmeyen seçenek: " + args[i] +
                        "\nKullanım: Mola-Kaldir.exe [--sessiz [--verileri-sil]] [--hedef <klasör>] [--kayit-adi <ad>]");
            }
            // Allows 1 to 40 letters, digits, - or _, since the name becomes part of a registry
            // path and is left unquoted in UninstallString.
            if (remover.KeyName.Length == 0 || remover.KeyName.Length > 40 ||
                Regex.IsMatch(remover.KeyName, @"^[A-Za-z0-9_-]+$") == false)
                throw new RemoveError("Kayıt adı yalnız harf, rakam, - ve _ içerebilir: " + remover.KeyName);
            if (dry && firewall == false)
                throw new RemoveError("--dene yalnız --guvenlik-duvari-temizle ile kullanılır.");
            // Normalized before any check, registration or comparison uses it.
            remover.Target = Remover.Normalize(remover.Target);
            if (register)
            {
                // Register runs CheckTarget itself, so this path returns before the check below.
                remover.Register();
                return 0;
            }
            if (silent == false && remover.DeleteData)
                throw new RemoveError("--verileri-sil yalnız --sessiz ile kullanılır; pencerede kutuyu işaretleyin.");
            remover.CheckTarget();
        }
        catch (Exception e)
        {
            remover.Log("Hata: " + Remover.Describe(e));
            remover.SaveLog();
            // Only the plain interactive run shows a box; the other modes report through the exit
            // code and the log.
            if (silent == false && register == false && firewall == false)
                MessageBox.Show(Remover.Describe(e), "Mola'yı kaldır", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        if (firewall)
        {
            // A dry run is allowed without administrator rights because it changes nothing.
            if (dry == false && Remover.IsAdmin() == false)
            {
                remover.Log("Güvenlik duvarı: yönetici yetkisi yok.");
                remover.SaveLog();
                return 1;
            }
            bool cleaned = remover.CleanFirewall(dry);
            remover.SaveLog();
            return cleaned ? 0 : 1;
        }
        if (silent)
        {
            try
            {
                remover.Run();
                if (remover.FirewallLeft > 0)
                    remover.Log("Güvenlik duvarında bu klasörün programı için " + remover.FirewallLeft +
                        " kural kaldı; silmek için yönetici olarak: Mola-Kaldir.exe --guvenlik-duvari-temizle --hedef \"" + remover.Target + "\"");
                // The log is saved before the self-delete cmd starts, while the folder still
                // exists.
                remover.SaveLog();
                remover.ScheduleSelfDelete();
                return 0;
            }
            catch (Exception e)
            {
                remover.LogFailure(e);
                remover.SaveLog();
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        RemoveWindow window = new RemoveWindow(remover);
        Application.Run(window);
        // Removed is read after the window closes; only a finished removal schedules self-deletion
        // and returns 0.
        if (window.Removed)
            remover.ScheduleSelfDelete();
        return window.Removed ? 0 : 1;
    }
}
