/*
 * Maps a typed console line to a LocalConsoleCommand by matching its trimmed, lowercased text
 * against fixed aliases.
 */
namespace RaltaRel.Launcher.Core;

public static class DeveloperConsole
{
    /// <summary>
    /// A null line, or one over 120 characters, yields Unknown; the length is checked before
    /// trimming, so surrounding spaces count.
    /// </summary>
    public static LocalConsoleCommand Parse(string? line) => line?.Length <= 120
        ? line.Trim().ToLowerInvariant() switch
        {
            "help" or "?" => LocalConsoleCommand.Help,
            "login.skip" or "skip.login" or "skip-login" => LocalConsoleCommand.SkipLogin,
            "login.root" => LocalConsoleCommand.RootLogin,
            "login.reset" or "login.require" => LocalConsoleCommand.RestoreLogin,
            "clear" => LocalConsoleCommand.Clear,
            "updates.check" => LocalConsoleCommand.CheckUpdates,
            _ => LocalConsoleCommand.Unknown,
        }
        : LocalConsoleCommand.Unknown;
}
