using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Mola'yı bu bilgisayara kurar: sihirbazla, sessiz olarak ya da yalnız
// güvenlik duvarı iznini eklemek için komut satırından çalışır.
internal static class Entry
{
    [STAThread]
    static int Main(string[] args)
    {
        Ui.DpiAware();

        bool silent = false, firewall = false, dry = false;
        Setup setup = new Setup();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "--sessiz") silent = true;
                else if (a == "--kisayolsuz") setup.Shortcuts = false;
                else if (a == "--baslatma") setup.NoStart = true;
                else if (a == "--guvenlik-duvari") firewall = true;
                else if (a == "--dene") dry = true;
                else if (a == "--hedef" && i + 1 < args.Length) setup.Target = args[++i];
                else if (a == "--kayit-adi" && i + 1 < args.Length) setup.KeyName = args[++i];
                else throw new InstallError("Bilinmeyen seçenek: " + args[i] + "\nKullanım: \"Mola Kurulum.exe\" [--sessiz] [--hedef <klasör>] [--kisayolsuz] [--baslatma] [--kayit-adi <ad>]");
            }
            if (setup.KeyName.Length == 0 || setup.KeyName.Length > 40 ||
                !System.Text.RegularExpressions.Regex.IsMatch(setup.KeyName, "^[A-Za-z0-9_-]+$"))
                throw new InstallError("Kayıt adı yalnız harf, rakam, - ve _ içerebilir: " + setup.KeyName);
            if (dry && !firewall) throw new InstallError("--dene yalnız --guvenlik-duvari ile kullanılır.");
            setup.Target = Setup.Normalize(setup.Target);
            if (!firewall)
            {
                string why = Setup.UnsupportedSystem();
                if (why != null) throw new InstallError(why);
            }
        }
        catch (Exception e)
        {
            setup.Log("Hata: " + Setup.Describe(e));
            setup.SaveLog();
            if (!silent && !firewall)
                MessageBox.Show(Setup.Describe(e), "Mola kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        if (firewall)
        {
            bool added;
            if (!dry && !Setup.IsAdmin()) { setup.Log("Güvenlik duvarı: yönetici yetkisi yok."); added = false; }
            else added = setup.SetFirewall(dry);
            setup.SaveLog();
            return added ? 0 : 1;
        }
        if (silent)
        {
            try { setup.Run(); setup.SaveLog(); return 0; }
            catch (Exception e) { setup.LogFailure(e); setup.SaveLog(); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWindow(setup));
        return 0;
    }
}

internal class SetupWindow : Form
{
    static readonly Color Green = AppStrings.Back;
    static readonly Color Field = AppStrings.Field;
    static readonly Color Cream = AppStrings.Cream;
    static readonly Color Soft = AppStrings.Soft;
    static readonly Color Warn = AppStrings.Warn;
    static readonly MethodInfo GetState = typeof(Control).GetMethod("GetState",
        BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly PropertyInfo VisibleInternal = typeof(Control).GetProperty("VisibleInternal",
        BindingFlags.NonPublic | BindingFlags.Instance);
    const int OpenWidth = 120;

    readonly Setup setup;
    readonly Label heading, sentence, folderTitle, status, note;
    readonly TextBox folder;
    readonly Button change, install, open, close;
    readonly CheckBox desktop, startup;
    readonly LinkLabel elevate;
    bool busy;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool ShutdownBlockReasonCreate(IntPtr hWnd, string reason);
    [DllImport("user32.dll")] static extern bool ShutdownBlockReasonDestroy(IntPtr hWnd);

    public SetupWindow(Setup s)
    {
        setup = s;
        Text = "Mola kurulumu";
        BackColor = Green; ForeColor = Cream;
        Font = new Font("Segoe UI", 10);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = Ui.Z(540, 360);
        Icon = Ui.AppIcon();

        heading = new Label();
        Place(heading, "Mola kurulumu");
        heading.Font = new Font("Georgia", 20);
        sentence = new Label();
        Place(sentence, AppStrings.SetupSentence);
        sentence.ForeColor = Soft;

        folderTitle = new Label();
        Place(folderTitle, "Kurulacak klasör");
        folderTitle.ForeColor = Soft;
        folderTitle.Font = new Font("Segoe UI", 9);
        folder = new TextBox();
        folder.ReadOnly = true; folder.BorderStyle = BorderStyle.FixedSingle;
        folder.BackColor = Field; folder.ForeColor = Cream;
        folder.Text = setup.Target; folder.TabStop = false;
        Controls.Add(folder);
        change = new Button();
        Style(this, change, "Değiştir", 100, 29, false);
        change.Click += (_, __) => Choose();

        desktop = new CheckBox();
        desktop.Text = "Masaüstüne simge ekle"; desktop.Checked = true; desktop.AutoSize = true;
        Controls.Add(desktop);
        startup = new CheckBox();
        startup.Text = AppStrings.StartupLabel; startup.Checked = true; startup.AutoSize = true;
        Controls.Add(startup);
        if (!setup.Shortcuts) { desktop.Checked = startup.Checked = false; desktop.Enabled = startup.Enabled = false; }

        note = new Label();
        Place(note, "");
        note.ForeColor = Soft; note.Visible = false;
        elevate = new LinkLabel();
        elevate.Text = "Yönetici olarak izin ver";
        elevate.LinkColor = Warn; elevate.ActiveLinkColor = Cream; elevate.AutoSize = true;
        elevate.Visible = false;
        elevate.LinkClicked += (_, __) => Elevate();
        Controls.Add(elevate);
        status = new Label();
        Place(status, "");
        status.ForeColor = Soft;

        install = new Button();
        Style(this, install, "Kur", 130, 36, true);
        install.Click += (_, __) => Start();
        open = new Button();
        Style(this, open, "Mola'yı aç", OpenWidth, 36, true);
        open.Visible = false;
        open.Click += (_, __) => OpenMola();
        close = new Button();
        Style(this, close, "Kapat", 100, 36, false);
        close.Visible = false;
        close.Click += (_, __) => { if (setup.Waiting) { setup.Cancelled = true; close.Enabled = false; } else Close(); };

        AcceptButton = install;
        ActiveControl = install;
        FormClosing += (sender, e) =>
        {
            if (setup.Waiting) { setup.Cancelled = true; return; }
            if (!busy) return;
            e.Cancel = true;
            if (e.CloseReason == CloseReason.WindowsShutDown)
                ShutdownBlockReasonCreate(Handle, "Mola güncelleniyor; birkaç saniye bekleyin.");
        };
        Relayout();
    }

    // Yükseklikler metne göre ölçülür; metin değişince yeniden düzenlenir ki
    // yazı kırpılmasın.
    void Relayout()
    {
        int left = Ui.S(30), wrap = Ui.S(480);
        heading.SetBounds(Ui.S(28), Ui.S(20), wrap, Ui.S(40));
        sentence.SetBounds(left, heading.Bottom + Ui.S(8), wrap, 10);
        sentence.Height = Ui.TextHeight(sentence, 22);
        int y = sentence.Bottom + Ui.S(12);
        folderTitle.SetBounds(left, y, Ui.S(300), Ui.S(20));
        folder.SetBounds(left, folderTitle.Bottom + Ui.S(3), Ui.S(370), folder.Height);
        change.SetBounds(Ui.S(410), folder.Top - Ui.S(2), Ui.S(100), Math.Max(Ui.S(29), folder.Height + Ui.S(4)));
        y = folder.Bottom + Ui.S(16);
        if (IsShown(desktop))
        {
            desktop.Location = new Point(left, y);
            startup.Location = new Point(left, desktop.Bottom + Ui.S(6));
            y = startup.Bottom + Ui.S(12);
        }
        if (IsShown(note)) { note.SetBounds(left, y, wrap, 10); note.Height = Math.Min(Ui.S(150), Ui.TextHeight(note, 20)); y = note.Bottom + Ui.S(6); }
        if (IsShown(elevate)) { elevate.Location = new Point(left, y); y = elevate.Bottom + Ui.S(6); }
        y = Math.Max(y + Ui.S(8), Ui.S(200));
        int right = Ui.S(510), h = Ui.S(36);
        install.SetBounds(right - Ui.S(130), y, Ui.S(130), h);
        close.SetBounds(right - Ui.S(100), y, Ui.S(100), h);
        open.SetBounds(close.Left - Ui.S(10) - Ui.S(OpenWidth), y, Ui.S(OpenWidth), h);
        int stop = (IsShown(install) ? install.Left : IsShown(open) ? open.Left : IsShown(close) ? close.Left : right) - Ui.S(14);
        status.SetBounds(left, y, stop - left, 10);
        status.Height = Math.Max(h, Ui.TextHeight(status, 20));
        ClientSize = new Size(Ui.S(540), Math.Max(status.Bottom, install.Bottom) + Ui.S(22));
    }

    static bool IsShown(Control c)
    {
        try { return (bool)GetState.Invoke(c, new object[] { 2 }); }
        catch (Exception)
        {
            try { return (bool)VisibleInternal.GetValue(c); }
            catch (Exception) { return c.Visible; }
        }
    }

    void Place(Label label, string text)
    {
        label.Text = text;
        label.BackColor = Color.Transparent;
        Controls.Add(label);
    }

    internal static void Style(Control parent, Button button, string text, int w, int h, bool primary)
    {
        button.Text = text;
        button.Size = Ui.Z(w, h);
        button.FlatStyle = FlatStyle.Flat;
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderColor = Cream;
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = primary ? Cream : Green;
        button.ForeColor = primary ? Green : Cream;
        if (primary) button.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        parent.Controls.Add(button);
    }

    void Choose()
    {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = AppStrings.ChooseText;
            dialog.SelectedPath = Directory.Exists(setup.Target)
                ? setup.Target : Path.GetDirectoryName(setup.Target);
            if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dialog.SelectedPath)) return;
            string chosen = dialog.SelectedPath;
            // Mevcut kurulum klasörü seçildiyse yoluna, değilse içine "Mola" ekle.
            const string branded = "Mola";
            if (!Path.GetFileName(chosen.TrimEnd('\\')).Equals(branded, StringComparison.OrdinalIgnoreCase)
                && !File.Exists(Path.Combine(chosen, "Mola.exe")))
                chosen = Path.Combine(chosen, branded);
            try { setup.Target = Setup.Normalize(chosen); folder.Text = setup.Target; }
            catch (PathTooLongException)
            {
                MessageBox.Show(this, Setup.LongPath,
                    "Mola kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    void SetStatus(string text) { status.Text = text; Relayout(); }

    void Start()
    {
        busy = true;
        install.Enabled = false; change.Enabled = false;
        desktop.Enabled = startup.Enabled = false;
        status.ForeColor = Soft;
        SetStatus("Başlıyor…");
        setup.Desktop = desktop.Checked;
        setup.Startup = startup.Checked;
        setup.Warnings.Clear();
        setup.Cancelled = false;
        setup.MayElevate = true;
        setup.Owner = Handle;
        setup.Progress = text => BeginInvoke(new MethodInvoker(delegate
        {
            SetStatus(text);
            busy = !setup.Waiting;
            install.Visible = !setup.Waiting;
            close.Visible = setup.Waiting;
            close.Text = "Vazgeç";
            close.Enabled = true;
            Relayout();
        }));
        setup.Choose = info => (string)Invoke((Func<string>)delegate { return UpdateDialog.Ask(this, info); });
        setup.Confirm = text => (bool)Invoke((Func<bool>)delegate
        {
            return MessageBox.Show(this, text, "Mola kurulumu",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        });
        Thread worker = new Thread(delegate()
        {
            Exception error = null;
            try { setup.Run(); }
            catch (Exception e) { error = e; setup.LogFailure(e); }
            string logFile = setup.SaveLog();
            try { BeginInvoke(new MethodInvoker(delegate { Finished(error, logFile); })); }
            catch (InvalidOperationException) { }
        });
        worker.SetApartmentState(ApartmentState.STA);
        worker.IsBackground = true;
        worker.Start();
    }

    void Finished(Exception error, string logFile)
    {
        busy = false;
        try { ShutdownBlockReasonDestroy(Handle); } catch (Exception) { }
        close.Visible = false;
        close.Text = "Kapat";
        install.Visible = true;
        if (error != null)
        {
            bool cancelled = Setup.Inner(error) is InstallCancelled;
            status.ForeColor = cancelled ? Soft : Warn;
            install.Text = cancelled ? "Kur" : "Yeniden dene";
            install.Enabled = true; change.Enabled = true;
            desktop.Enabled = startup.Enabled = setup.Shortcuts;
            SetStatus(cancelled ? Setup.Describe(error)
                : "Kurulum yarıda kaldı. Verileriniz değiştirilmedi.");
            if (!cancelled)
                MessageBox.Show(this, Setup.Describe(error)
                    + "\n\nVerileriniz ve yedekleriniz değiştirilmedi."
                    + (logFile != null ? "\nAyrıntılar: " + logFile : ""),
                    "Mola kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        heading.Text = setup.Updated ? "Güncelleme tamamlandı" : "Kurulum tamamlandı";
        sentence.Text = (setup.Updated ? "Mola güncellendi" : "Mola kuruldu")
            + (setup.Started ? " ve çalışıyor" : "") + ". "
            + (setup.Desktop && setup.Shortcuts
                ? "Bundan sonra masaüstündeki Mola simgesiyle açabilirsiniz."
                : "Bundan sonra Başlat menüsündeki Mola ile açabilirsiniz.");
        folderTitle.Text = "Kurulduğu klasör";
        folder.Text = setup.Target;
        change.Visible = false;
        desktop.Visible = false;
        startup.Visible = false;
        install.Visible = false;
        StringBuilder lines = new StringBuilder();
        foreach (string w in setup.Warnings) lines.AppendLine(w);
        if (setup.FirewallAdded && setup.FirewallNeeded)
            lines.AppendLine("Güvenlik duvarı izni eklendi (yalnız özel ağ); tabletler bağlanabilir.");
        elevate.Visible = setup.FirewallNeeded && !setup.FirewallAdded;
        note.Text = lines.ToString().Trim();
        note.Visible = note.Text.Length > 0;
        note.ForeColor = setup.Warnings.Count > 0 ? Warn : Soft;
        status.Visible = false;
        open.Visible = true;
        close.Visible = true;
        close.Enabled = true;
        AcceptButton = open;
        open.Focus();
        Relayout();
    }

    void Elevate()
    {
        int code = Firewall.Elevated("--guvenlik-duvari --hedef \"" + setup.Target + "\"", Handle);
        if (code == 3) return;   // cancelled: keep the hint there
        bool ok = code == 0;
        note.ForeColor = ok ? Soft : Warn;
        note.Text = ok
            ? "Güvenlik duvarı izni eklendi (yalnız özel ağ); tabletler bağlanabilir."
            : "Güvenlik duvarı izni eklenemedi. Ayrıntılar: " + Path.Combine(setup.Target, "logs\\kurulum.log");
        note.Visible = true;
        elevate.Visible = !ok;
        Relayout();
    }

    void OpenMola()
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(setup.Target, "Mola.exe"));
            psi.WorkingDirectory = setup.Target;
            psi.UseShellExecute = true;
            Process.Start(psi);
            Close();
        }
        catch (Exception e)
        {
            MessageBox.Show(this, "Mola açılamadı: " + e.Message,
                "Mola kurulumu", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
