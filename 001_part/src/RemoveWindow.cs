/*
 * Uninstall dialog that shows the install folder from the Remover and lets the user choose whether
 * data and backups go too. It runs remover.Run on a background thread, with status text arriving
 * through the Progress callback. The worker's outcome returns through BeginInvoke to Finished,
 * which either re-enables the controls for a retry or turns the window into a result view. That
 * view shows notes and, if rules were left, a button for removing leftover firewall rules. The
 * busy flag blocks closing while work runs, and Removed tells the caller that removal succeeded.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal class RemoveWindow : Form
{
    static readonly Color Green = AppStrings.Back;
    static readonly Color Field = AppStrings.Field;
    static readonly Color Cream = AppStrings.Cream;
    static readonly Color Soft = AppStrings.Soft;
    static readonly Color Warn = AppStrings.Warn;

    readonly Remover remover;
    readonly Label heading;
    readonly Label sentence;
    readonly Label folderTitle;
    readonly Label note;
    readonly Label status;
    readonly TextBox folder;
    readonly CheckBox wipe;
    readonly Button remove;
    readonly Button cancel;
    readonly Button firewall;
    /// <summary>
    /// Set while the worker thread runs. FormClosing cancels every close attempt while it is true,
    /// so the window cannot close during a half-finished removal.
    /// </summary>
    bool busy;
    /// <summary>
    /// Becomes true only after Run has finished without an exception.
    /// </summary>
    public bool Removed;

    public RemoveWindow(Remover r)
    {
        remover = r;
        Text = AppStrings.UninstallShortcut;
        BackColor = Green;
        ForeColor = Cream;
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Ui.AppIcon();

        heading = new Label();
        Place(heading, "Mola'yı kaldır", 28, 20, 480, 40);
        heading.Font = new Font("Georgia", 20F);

        sentence = new Label();
        Place(sentence, "Mola bu bilgisayardan kaldırılsın mı?", 30, 68, 480, 24);

        folderTitle = new Label();
        Place(folderTitle, "Kurulu olduğu klasör", 30, 100, 300, 20);
        folderTitle.ForeColor = Soft;
        folderTitle.Font = new Font("Segoe UI", 9F);

        folder = new TextBox();
        folder.ReadOnly = true;
        folder.BorderStyle = BorderStyle.FixedSingle;
        folder.BackColor = Field;
        folder.ForeColor = Cream;
        folder.Text = remover.Target;
        folder.Location = Ui.S(30, 122);
        folder.Width = Ui.S(480);
        folder.TabStop = false;
        Controls.Add(folder);

        note = new Label();
        // The label is first filled with WipeText to measure it, then with KeepText, and keeps the
        // taller height so toggling the checkbox never clips either text.
        Place(note, AppStrings.WipeText, 30, 0, 480, 20);
        note.Top = folder.Bottom + Ui.S(16);
        note.ForeColor = Soft;
        int keepHeight = Ui.TextHeight(note, 40);
        note.Text = AppStrings.KeepText;
        note.Height = Math.Max(keepHeight, Ui.TextHeight(note, 40));

        wipe = new CheckBox();
        wipe.Text = AppStrings.WipeLabel;
        wipe.Location = new Point(Ui.S(30), note.Bottom + Ui.S(8));
        wipe.AutoSize = true;
        wipe.ForeColor = Warn;
        Controls.Add(wipe);
        wipe.CheckedChanged += delegate
        {
            note.Text = wipe.Checked ? AppStrings.WipeText : AppStrings.KeepText;
            note.ForeColor = wipe.Checked ? Warn : Soft;
        };

        // The status label and the buttons share one row below the checkbox. The firewall button
        // sits where the status label is and is shown only after a removal that left rules behind.
        int buttonsTop = wipe.Top + Ui.S(48);
        status = new Label();
        Place(status, "", 30, 0, 250, 50);
        status.Top = buttonsTop - Ui.S(6);
        status.ForeColor = Soft;

        cancel = new Button();
        Style(cancel, "Vazgeç", 290, 0, 100, 36, false);
        cancel.Top = buttonsTop;
        cancel.Click += delegate { Close(); };

        remove = new Button();
        Style(remove, "Kaldır", 400, 0, 110, 36, true);
        remove.Top = buttonsTop;
        remove.Click += delegate { Start(); };

        firewall = new Button();
        Style(firewall, "Güvenlik duvarı izinlerini sil", 30, 0, 250, 36, false);
        firewall.Top = buttonsTop;
        firewall.Visible = false;
        firewall.Click += delegate { CleanFirewall(); };

        ClientSize = new Size(Ui.S(540), cancel.Bottom + Ui.S(22));
        CancelButton = cancel;
        ActiveControl = cancel;

        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
    }

    void Place(Label label, string text, int x, int y, int w, int h)
    {
        label.Text = text;
        label.Location = Ui.S(x, y);
        label.Size = Ui.Z(w, h);
        label.BackColor = Color.Transparent;
        Controls.Add(label);
    }

    void Style(Button button, string text, int x, int y, int w, int h, bool primary)
    {
        button.Text = text;
        button.Location = Ui.S(x, y);
        button.Size = Ui.Z(w, h);
        button.FlatStyle = FlatStyle.Flat;
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderColor = Cream;
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = primary ? Cream : Green;
        button.ForeColor = primary ? Green : Cream;
        if (primary) button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        Controls.Add(button);
    }

    void Start()
    {
        // Wiping asks again, with No as the default; any answer but Yes leaves the window as it
        // was.
        if (wipe.Checked)
        {
            DialogResult confirm = MessageBox.Show(this, AppStrings.WipeQuestion,
                AppStrings.WipeTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirm != DialogResult.Yes) return;
        }

        busy = true;
        remove.Enabled = false;
        cancel.Enabled = false;
        wipe.Enabled = false;

        // The choice is read once here. The checkbox stays disabled until Finished, so it cannot
        // change during the run.
        remover.DeleteData = wipe.Checked;
        // Notes from a previous attempt are cleared so that a retry shows only fresh ones.
        remover.Notes.Clear();
        status.Text = "Başlıyor…";
        // Progress is called from the worker thread, so each update is marshalled onto the UI
        // thread.
        remover.Progress = delegate(string text)
        {
            BeginInvoke((MethodInvoker)delegate { status.Text = text; });
        };

        // An exception from Run is logged and handed to Finished. SaveLog runs in both cases so
        // that the failure message can name a log file.
        Thread runner = new Thread(delegate()
        {
            Exception error = null;
            try { remover.Run(); }
            catch (Exception ex) { error = ex; remover.LogFailure(ex); }
            string logFile = remover.SaveLog();
            BeginInvoke((MethodInvoker)delegate { Finished(error, logFile); });
        });
        runner.SetApartmentState(ApartmentState.STA);
        // As a background thread it does not keep the process alive on its own.
        runner.IsBackground = true;
        runner.Start();
    }

    void Finished(Exception error, string logFile)
    {
        busy = false;
        // On failure the controls come back for another attempt, and the button becomes "Yeniden
        // dene". busy is already cleared, so the window can be closed. The error box adds the log
        // path only when SaveLog returned one.
        if (error != null)
        {
            status.ForeColor = Warn;
            status.Text = "Kaldırma yarıda kaldı.";
            remove.Text = "Yeniden dene";
            remove.Enabled = true;
            cancel.Enabled = true;
            wipe.Enabled = true;
            MessageBox.Show(this, Remover.Describe(error) + (logFile != null ? "\n\nAyrıntılar: " + logFile : ""),
                "Mola'yı kaldır", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        Removed = true;
        heading.Text = "Mola kaldırıldı";
        sentence.Text = remover.DeleteData ?
            "Program, veriler ve yedekler silindi." :
            "Program silindi. Verileriniz ve yedekleriniz bu klasörde duruyor:";
        folderTitle.Visible = false;
        // After success the folder box moves up into the freed title slot. It stays visible only
        // when the data was kept, since that folder still holds it.
        folder.Top = Ui.S(100);
        folder.Visible = !remover.DeleteData;
        // Leftover firewall rules add a note and reveal the button that can delete them.
        if (remover.FirewallLeft > 0)
            remover.Notes.Add("Windows güvenlik duvarında bu Mola'ya ait " + remover.FirewallLeft +
                " izin kaldı. Silmek için aşağıdaki düğmeye basın (Windows yönetici onayı sorar); kalırsa zararsızdır.");
        ShowNotes();

        wipe.Visible = false;
        status.Visible = false;
        remove.Visible = false;
        firewall.Visible = remover.FirewallLeft > 0;
        cancel.Text = "Kapat";
        cancel.Left = Ui.S(410);
        cancel.Enabled = true;
        AcceptButton = cancel;
        cancel.Focus();
    }

    void ShowNotes()
    {
        // Builds the note from the kept-or-wiped summary followed by the remover's notes. The
        // height is capped so the text ends above the button row, and the color turns to Warn
        // whenever there is at least one note.
        StringBuilder text = new StringBuilder();
        text.AppendLine(remover.DeleteData ? AppStrings.RemovedWiped : AppStrings.RemovedKeep);
        foreach (string line in remover.Notes) text.AppendLine(line);
        note.Text = text.ToString().Trim();
        note.Top = Ui.S(140);
        note.Height = Math.Min(cancel.Top - Ui.S(150), Ui.TextHeight(note, 40));
        note.ForeColor = remover.Notes.Count > 0 ? Warn : Soft;
    }

    void CleanFirewall()
    {
        firewall.Enabled = false;
        // Runs the cleanup through Firewall.Elevated with this window's handle. On code 0 the
        // leftover count is reset and the button hides. Any other code except 3 reports failure
        // and keeps the button.
        int code = Firewall.Elevated("--guvenlik-duvari-temizle --hedef \"" + remover.Target + "\"", Handle);
        firewall.Enabled = true;
        if (code == 3) return;      // başlatılamadıysa düğme kalır
        remover.Notes.Clear();
        remover.Notes.Add(code == 0 ? "Güvenlik duvarındaki Mola izinleri silindi." : "Güvenlik duvarındaki izinler silinemedi.");
        if (code == 0) { remover.FirewallLeft = 0; firewall.Visible = false; }
        ShowNotes();
        // ShowNotes colors any note as Warn, so the success message is set back to Soft here.
        if (code == 0) note.ForeColor = Soft;
    }
}
