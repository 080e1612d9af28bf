/*
 * Starts the launcher: if a legacy executable sits beside the app, it is started and this app
 * exits; otherwise the startup splash runs and then the main launcher window opens. The
 * "--verify-ui" argument skips both the hand-off and the splash.
 */
using System.Diagnostics;
using RaltaRel.Launcher.Core;
using RaltaRel.Launcher.Experience;
using WpfApplication = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfShutdownMode = System.Windows.ShutdownMode;
using WpfStartupEventArgs = System.Windows.StartupEventArgs;

namespace RaltaRel.Launcher;

public partial class App : WpfApplication
{
    protected override async void OnStartup(WpfStartupEventArgs e)
    {
        base.OnStartup(e);
        // Explicit shutdown keeps the app running while no window is open during the splash; once
        // the launcher window exists, closing it ends the app.
        ShutdownMode = WpfShutdownMode.OnExplicitShutdown;
        try
        {
            var verifyUi = e.Args.Contains("--verify-ui");
            var legacy = Path.Combine(AppContext.BaseDirectory, "TELVINIA.exe");
            if (!verifyUi && File.Exists(legacy))
            {
                Process.Start(new ProcessStartInfo(legacy) { UseShellExecute = false });
                Shutdown();
                return;
            }
            // A false result from the splash sequence ends the app without opening the launcher.
            if (!verifyUi && !await new StartupSplash().ShowSequenceAsync())
            {
                Shutdown();
                return;
            }
            var window = new LauncherWindow(verifyUi);
            MainWindow = window;
            ShutdownMode = WpfShutdownMode.OnMainWindowClose;
            window.Show();
        }
        catch (Exception)
        {
            WpfMessageBox.Show("Le launcher n’a pas pu démarrer. Vérifiez les fichiers extraits puis réessayez.",
                "RaltaRel Launcher");
            Shutdown(1);
        }
    }
}
