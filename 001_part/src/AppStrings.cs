/*
 * Central constants for the installer and uninstaller: product names with Turkish case endings,
 * file and folder names under the install root, user-facing Turkish messages, the default server
 * port and the window colors. RemoveWindow takes its texts and colors from here, and Local reads
 * the port, the port setting name and the settings file that DataItems lists.
 */
using System.Drawing;

internal static class AppStrings
{
    public const string Name = "Mola";
    public const string NameAccusative = "Mola'yı";
    public const string NameDative = "Mola'ya";
    public const string Description = "Mola adisyon ve QR menü";
    public const string Folder = "Mola";
    public const string PackageFolder = "Windows";
    public const string Launcher = "Mola.exe";
    public const string Setup = "Mola Kurulum.exe";
    public const string Uninstaller = "Mola-Kaldir.exe";
    public const string ServerCmd = "Mola-Sunucu.cmd";
    public const string StopCmd = "Mola-Durdur.cmd";
    public const string ServerFile = "app\\server.mjs";
    public const string ServerLog = "logs\\sunucu.log";
    public const string RegKey = "Mola";
    public const string UninstallShortcut = "Mola'yı kaldır";
    public const string FirewallRule = "Mola";
    public const string FirewallPurpose = "tabletler ve telefonlar bu bilgisayara yalnız özel (ev/iş) ağdan bağlanır.";
    public const string FirewallHint = "Tabletler bağlanamazsa Mola penceresinde Tabletler > \"İzni düzelt\"e basın.";
    /// <summary>
    /// Default server port. Local.Port returns it unless the PORT environment variable or a "set
    /// PORT=" line in ayarlar.cmd holds a value from 1 to 65535.
    /// </summary>
    public const int Port = 3000;
    /// <summary>
    /// One name serves twice: Local.Port looks it up both as an environment variable and as a
    /// setting key in ayarlar.cmd.
    /// </summary>
    public const string PortEnv = "PORT";
    public const string Health = "/api/health";
    public const string SetupSentence = "Mola bu bilgisayara kurulur. İnternet gerekmez. Windows yalnız tabletlerin bağlanabilmesi (güvenlik duvarı izni) için bir kez yönetici onayı sorar. Önceki verileriniz ve yedekleriniz korunur.";
    public const string StartupLabel = "Bilgisayar açılınca başlat";
    public const string ChooseText = "Mola'nın kurulacağı klasörü seçin. Verileriniz ve yedekleriniz de bu klasörde durur.";
    public const string CloseHint = "Mola açıksa şeritteki \"Kapat\" ile kapatın";
    public const string FinishNote = "";
    /// <summary>
    /// KeepText and WipeText share one label in RemoveWindow. The window swaps them when the wipe
    /// box is ticked and sizes the label for the taller of the two.
    /// </summary>
    public const string KeepText = "Program, simgeler ve Windows'taki kaydı silinir.\nSatışlar, işletme verileri ve yedekler bu klasörde kalır; Mola'yı yeniden kurarsanız kaldığı yerden devam eder.\nFlash bellek ya da OneDrive'daki ikinci yedeklere hiç dokunulmaz.";
    public const string WipeLabel = "Verileri ve yedekleri de sil";
    public const string WipeText = "Program ile birlikte satış geçmişi, işletme verileri ve bu bilgisayardaki yedekler de kalıcı olarak silinir.\nFlash bellek ya da OneDrive'daki ikinci yedeklere dokunulmaz.";
    /// <summary>
    /// Shown in a Yes/No box whose default is No, so pressing Enter does not delete data.
    /// </summary>
    public const string WipeQuestion = "Satış geçmişi, işletme verileri ve bu bilgisayardaki yedekler KALICI OLARAK silinecek. Bu geri alınamaz.\n\nBu bilgisayarda açılacak veri kalmayacağı için kurtarma kodu burada bir işe yaramaz.\nFlash bellek ya da OneDrive'daki (Mola-Yedek) ikinci yedekler silinmez; onları ileride geri yüklemek isterseniz kurtarma kodunu saklamaya devam edin.\n\nVeriler ve yedekler silinsin mi?";
    public const string WipeTitle = "Verileri de sil";
    public const string RemovedKeep = "Mola'yı yeniden kurarsanız kaldığı yerden devam eder. Tamamen silmek isterseniz bu klasörü silebilirsiniz.";
    public const string RemovedWiped = "İkinci yedek yerindeki (flash bellek, OneDrive) yedekler duruyor.";
    public static readonly bool FirewallOnlyWithLan = false;
    /// <summary>
    /// Names are relative to the install folder. "ayarlar.cmd" here is the file Local.Setting
    /// parses for "set NAME=value" lines.
    /// </summary>
    public static readonly string[] DataItems = new string[] { "veri", "backups", "backup-keys", "restore-checks", "logs", "ayarlar.cmd", "lisans-izi", "guncelleme-yedek" };
    public static readonly string[] ProgramItems = new string[] { "app", "runtime", "Mola.exe", "Mola-Sunucu.cmd", "Mola-Durdur.cmd", "BENIOKU.txt", "Mola-Ac.cmd", "Mola-Arkaplan.vbs", "pencere", "guncelleme", "onceki", "Mola.exe.yeni", "Mola.exe.eski" };
    public static readonly string[] OldItems = new string[] { "Mola-Ac.cmd", "Mola-Arkaplan.vbs" };
    /// <summary>
    /// Back is the window background and the text color of the primary button, and Cream is the
    /// reverse. Warn marks the wipe option and failures, and Soft is used for secondary text.
    /// </summary>
    public static readonly Color Back = Color.FromArgb(23, 52, 42);
    public static readonly Color Field = Color.FromArgb(36, 72, 59);
    public static readonly Color Cream = Color.FromArgb(243, 235, 221);
    public static readonly Color Soft = Color.FromArgb(200, 214, 202);
    public static readonly Color Warn = Color.FromArgb(240, 190, 120);
}
