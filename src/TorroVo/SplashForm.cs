/*
 * Borderless start-up window. When shown, it runs the updater, feeding its progress into the label
 * and bar, and then starts the returned exe with the canonical deep link taken from this process's
 * command line. Any failure is logged and shown in a message box instead of starting anything. The
 * window closes on either path. Dragging works from the form and from each child control.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ObbeNix.Core;

namespace TorroVo;

/// <summary>
/// Kenarlıksız açılış penceresi: güncellemeyi denetler ve uygular, MeldaTix'i başlatılış
/// deep link'iyle açar ve kapanır. Hata olursa günlüğe yazar, gösterir ve hiçbir şey başlatmaz.
/// </summary>
public sealed class SplashForm : Form
{
    /// <summary>
    /// With HTCAPTION, a WM_NCLBUTTONDOWN message makes Windows treat the click as a title-bar
    /// press, so the borderless window moves.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 2;

    private readonly Label _status = new() { Bounds = new Rectangle(16, 20, 388, 24), Text = "Başlatılıyor…" };
    private readonly ProgressBar _bar = new() { Bounds = new Rectangle(16, 50, 388, 18) };
    private readonly Label _version = new() { Bounds = new Rectangle(16, 78, 388, 16), TextAlign = ContentAlignment.MiddleRight, ForeColor = SystemColors.GrayText };

    public SplashForm()
    {
        Text = AppConfig.AppName;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 104);
        _version.Text = "v" + VersionInfo.Display;
        Controls.AddRange(new Control[] { _status, _bar, _version });
        MouseDown += DragWindow;
        // Clicks on the labels or the bar do not raise the form's MouseDown, so each child
        // forwards to the same handler.
        foreach (Control c in Controls) c.MouseDown += DragWindow;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            // Progress captures the UI thread's synchronization context here, so the callbacks can
            // touch controls safely.
            var progress = new Progress<UpdateProgress>(p =>
            {
                _status.Text = p.Status;
                // A percent above the bar's maximum is clamped, so 130 shows as 100 on the default
                // range.
                if (p.Percent != -1) _bar.Value = Math.Min(p.Percent, _bar.Maximum);
            });
            var result = await new Updater(progress).RunAsync();

            var link = DeepLink.FromArgs(Environment.GetCommandLineArgs()).ToCanonical();
            Logger.Info($"Başlatılıyor: {result.AppExePath} {link}");
            // Process.Start may return null. Disposing releases only this process's handle; the
            // started app keeps running.
            Process.Start(new ProcessStartInfo(result.AppExePath, link)
            {
                UseShellExecute = false,
                WorkingDirectory = AppConfig.InstallDir,
            })?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Error("Başlatma başarısız", ex);
            MessageBox.Show(ex.Message, AppConfig.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Reached after both success and failure, so the splash never stays open.
        Close();
    }

    /// <summary>Kenarlıksız pencereyi sürükler (Win32; Mono'da user32 yok, sessizce atlanır).</summary>
    private void DragWindow(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        try
        {
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0);
        }
        catch { }
    }
}
