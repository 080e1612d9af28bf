/*
 * Lists the developer console commands that the launcher console's switch handles.
 */
namespace RaltaRel.Launcher.Core;

public enum LocalConsoleCommand
{
    Unknown,
    Help,
    SkipLogin,
    RootLogin,
    RestoreLogin,
    Clear,
    CheckUpdates
}
