/*
 * Entry point that keeps one instance running through a named global mutex and passes any
 * deep-link argument to the running instance through DeepLink's pipe before exiting. Only the
 * mutex owner starts logging and shows the splash form.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ObbeNix.Core;

namespace TorroVo;

static class Program
{
    private static Mutex? _mutex;

    [STAThread]
    static void Main(string[] args)
    {
        bool createdNew;
        // Because the mutex is created already owned, the first process holds it at once, and any
        // later launch gets createdNew as false.
        _mutex = new Mutex(true, @"Global\TorroVoMutex", out createdNew);
        if (!createdNew)
        {
            var target = DeepLink.FromArgs(args);
            if (target.IsValid) DeepLink.SendToRunning(target.ToCanonical(), timeoutMs: 3000);
            return; // çift örnek engeli
        }

        // Uygulama zaten açıksa (pipe dinleniyorsa) canonical mesajı ona teslim et ve hemen çık.
        var link = DeepLink.FromArgs(args);
        // With a valid link, the owner makes a brief 400 ms send attempt; if it succeeds, the
        // process releases the mutex and exits without showing any window.
        if (link.IsValid && DeepLink.SendToRunning(link.ToCanonical(), timeoutMs: 400))
        {
            _mutex.ReleaseMutex();
            return; // pipe'a teslim edildi
        }

        Logger.Init();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        try
        {
            Application.Run(new SplashForm());
        }
        catch (Exception ex)
        {
            Logger.Error("Ölümcül hata", ex);
            MessageBox.Show(ex.Message, AppConfig.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Main's thread owns the mutex, so it must release it here.
            _mutex?.ReleaseMutex();
        }
    }
}
