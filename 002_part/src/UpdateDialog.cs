using System;
using System.Drawing;
using System.Windows.Forms;

// Asked by Setup.PrepareUpdate when a Mola server from the chosen folder is running.
// Answers: kapanis (update when Mola is closed) | simdi (update now) | vazgec (no update).
internal static class UpdateDialog
{
    public static string Ask(IWin32Window owner, Running info)
    {
        string text = "Bu klasördeki Mola şu anda çalışıyor. Güncellemek için Mola'nın kapanması gerekir.";
        if (info.OpenAccounts >= 0)
            text += "\n\nŞu anda " + info.OpenAccounts + " açık masa/hesap ve " + info.PendingOrders + " bekleyen sipariş var. Dilerseniz gün sonunu bekleyin: Mola kapatılınca güncelleme kendiliğinden başlar.";
        text += info.Trusted
            ? "\n\nGüncellemeden önce Mola'dan yedek alınır."
            : "\n\nÇalışan Mola yanıt vermiyor; güncellemeden önce yedek alınamaz.";

        using (Form form = new Form())
        {
            string answer = "vazgec";
            form.Text = "Mola kurulumu";
            form.BackColor = AppStrings.Back; form.ForeColor = AppStrings.Cream;
            form.Font = new Font("Segoe UI", 10);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false; form.MinimizeBox = false; form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;

            Label heading = new Label();
            heading.Text = "Mola çalışıyor";
            heading.Font = new Font("Georgia", 16);
            heading.SetBounds(Ui.S(24), Ui.S(18), Ui.S(470), Ui.S(34));
            form.Controls.Add(heading);
            // Added before it is measured, so that it measures in the dialog's font.
            Label message = new Label();
            message.Text = text;
            form.Controls.Add(message);
            message.SetBounds(Ui.S(26), heading.Bottom + Ui.S(8), Ui.S(470), 10);
            message.Height = Ui.TextHeight(message, 40);

            int y = message.Bottom + Ui.S(20);
            Button cancel = Choice(form, "Vazgeç", 100, y, false);
            cancel.Left = Ui.S(496) - cancel.Width;
            Button now = Choice(form, "Şimdi güncelle", 140, y, false);
            now.Left = cancel.Left - Ui.S(10) - now.Width;
            Button later = Choice(form, "Kapanışta güncelle", 170, y, true);
            later.Left = now.Left - Ui.S(10) - later.Width;
            later.Click += (_, __) => { answer = "kapanis"; form.Close(); };
            now.Click += (_, __) => { answer = "simdi"; form.Close(); };
            cancel.Click += (_, __) => form.Close();

            form.ClientSize = new Size(Ui.S(520), cancel.Bottom + Ui.S(20));
            form.AcceptButton = later;
            form.CancelButton = cancel;
            form.ActiveControl = later;
            form.ShowDialog(owner);
            return answer;
        }
    }

    static Button Choice(Form form, string text, int w, int y, bool primary)
    {
        Button button = new Button();
        SetupWindow.Style(form, button, text, w, 36, primary);
        button.Top = y;
        return button;
    }
}
