/*
 * Window helpers shared by the installer and the uninstaller. Lengths in the windows are written
 * for 96 dpi and scaled here to the screen's dpi; TextHeight measures how tall a wrapped text is,
 * so a window can relayout when a text changes and cut nothing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Ui
{
    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// Read on first use rather than in a static initializer, so DpiAware has run before and
    /// Windows reports the real dpi instead of a virtualized 96.
    /// </summary>
    static float dpi;

    /// <summary>
    /// Where user32 or the call is missing, nothing happens and the windows stay at 96 dpi.
    /// </summary>
    public static void DpiAware()
    {
        try
        {
            SetProcessDPIAware();
        }
        catch (Exception)
        {
        }
    }

    public static int S(int length)
    {
        if (dpi == 0)
        {
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    dpi = g.DpiX;
            }
            catch (Exception)
            {
                dpi = 96F;
            }
        }
        return (int)Math.Round(length * dpi / 96F);
    }

    public static Point S(int x, int y)
    {
        return new Point(S(x), S(y));
    }

    public static Size Z(int w, int h)
    {
        return new Size(S(w), S(h));
    }

    /// <summary>
    /// Measured with the flags a Label draws with, at the control's current width.
    /// </summary>
    public static int TextHeight(Control c, int min)
    {
        Size need = TextRenderer.MeasureText(c.Text, c.Font, new Size(c.Width, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        return Math.Max(need.Height, S(min));
    }

    /// <summary>
    /// The icon Windows shows for this executable; null where it has none or it cannot be read.
    /// </summary>
    public static Icon AppIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
