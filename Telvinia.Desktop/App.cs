/*
 * Boots the WPF launcher: Velopack's startup hook runs first with automatic apply off, then a
 * splash is shown and the launcher window opens, exiting with code 1 if startup throws.
 */
using System.Windows;
using RaltaRel.Launcher;

namespace Telvinia.Desktop;
public sealed class App:Application{[STAThread]static void Main(){Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();new App{ShutdownMode=ShutdownMode.OnExplicitShutdown}.Run();}
/// <summary>
/// Shutdown stays explicit until the main window exists, so closing the splash cannot end the
/// process; a false splash result or a raltarel-telvinia: argument exits early.
/// </summary>
protected override async void OnStartup(StartupEventArgs e){base.OnStartup(e);if(e.Args.Any(argument=>argument.StartsWith("raltarel-telvinia:",StringComparison.OrdinalIgnoreCase))){Shutdown();return;}try{LauncherIconRepair.Refresh();if(!await new RaltaRel.Launcher.Experience.StartupSplash().ShowSequenceAsync()){Shutdown();return;}var window=new LauncherWindow(false,new LauncherRuntime());MainWindow=window;ShutdownMode=ShutdownMode.OnMainWindowClose;window.Show();}catch(Exception){MessageBox.Show("ZenviRix n’a pas pu démarrer. Réessayez ou contactez l’assistance. Code : WELVAVEL-START.","ZenviRix Applications");Shutdown(1);}}}
