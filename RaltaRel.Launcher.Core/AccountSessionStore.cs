/*
 * Keeps a remembered launcher sign-in as JSON and manages applications installed under one local
 * root folder, including a marker file for a removed module and a staged install of the Theme
 * Studio frontend. Load returns null on read, parse or access errors rather than throwing.
 * InstallStudioAsync copies into a fresh stage folder and verifies each copied file against its
 * source by hash. It then swaps the stage in, keeping the old install under ".previous" until the
 * move succeeds. Deletions and the root-level writes first pass CheckTree, which refuses trees
 * containing reparse points.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RaltaRel.Launcher.Core;

public sealed record SavedLauncherSession(string Token, bool Developer, long ExpiresAt)
{
    /// <summary>
    /// Requires exactly 64 hex characters and an expiry strictly in the future but at most 31 days
    /// ahead, so an expiry 40 days out is rejected even though it has not passed.
    /// </summary>
    public bool Valid => Token is { Length: 64 } && Token.All(char.IsAsciiHexDigit) && ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() && ExpiresAt <= DateTimeOffset.UtcNow.AddDays(31).ToUnixTimeSeconds();
}

/// <summary>The remembered sign-in, kept as JSON in one file of the launcher's local folder.</summary>
public sealed class AccountSessionStore(string path)
{
    public SavedLauncherSession? Load()
    {
        // A missing file raises FileNotFoundException, which is an IOException, so it yields null,
        // as does a JSON literal null.
        try { return JsonSerializer.Deserialize<SavedLauncherSession>(File.ReadAllText(path)); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Save(SavedLauncherSession session)
    {
        // Resolving the full path first gives GetDirectoryName a real folder even when path is a
        // bare file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(session));
    }

    public void Clear()
    {
        if (File.Exists(path)) File.Delete(path);
    }
}

public sealed record AccountLoginResult(bool MfaRequired, string? Challenge, string? AccessToken, long ExpiresAt);

public sealed record LauncherUpdateState(string Version, string Stage, string Status, bool AccessAllowed, bool CanCheck, bool CanDownload, bool CanRestart, int Progress, string? AvailableVersion, TransferProgress? Transfer, bool Denied = false, bool Offline = false);

public interface ILauncherRuntime : IAsyncDisposable
{
    event Action Changed;
    LauncherUpdateState Updates { get; }
    string? ModuleVersion { get; }
    string? ModuleExecutable { get; }
    Task CheckAsync();
    /// <summary>
    /// Default implementation: runtimes without a separate quiet check fall back to the normal
    /// check.
    /// </summary>
    Task CheckQuietlyAsync() => CheckAsync();
    Task DownloadAsync();
    bool ScheduleRestart();
    bool HasBundledModule => true;
}

public sealed class LocalApplications(string root)
{
    public string Root { get; } = Path.GetFullPath(root);
    public bool TelviniaRemoved => File.Exists(Path.Combine(Root, "telvinia-removed"));
    public string StudioDirectory => Path.Combine(Root, "theme-studio");
    public string? StudioVersion
    {
        get
        {
            try
            {
                var module = JsonSerializer.Deserialize<InstalledModule>(
                    File.ReadAllText(Path.Combine(StudioDirectory, "installed.json")));
                // A version is reported only when it passes ModuleInstaller.ValidVersion and
                // index.html exists, so a folder without its frontend reads as not installed.
                return module?.Version is { } version && ModuleInstaller.ValidVersion(version)
                    && File.Exists(Path.Combine(StudioDirectory, "ThemeStudioFrontend", "index.html"))
                        ? version
                        : null;
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    public void MarkTelviniaRemoved()
    {
        Directory.CreateDirectory(Root);
        CheckTree(Root);
        File.WriteAllText(Path.Combine(Root, "telvinia-removed"), "Shared launcher files retained; module removed by user.");
    }

    public void ClearTelviniaRemoved()
    {
        if (TelviniaRemoved) File.Delete(Path.Combine(Root, "telvinia-removed"));
    }

    public async Task InstallStudioAsync(string source, string version, CancellationToken ct)
    {
        if (!ModuleInstaller.ValidVersion(version)) throw new InvalidDataException("Version du module invalide.");
        var frontend = Path.Combine(source, "ThemeStudioFrontend");
        CheckTree(frontend);
        Directory.CreateDirectory(Root);
        CheckTree(Root);
        // A GUID-suffixed stage folder keeps each install attempt apart from leftovers of earlier
        // attempts.
        var stage = Path.Combine(Root, "stage-studio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            await Task.Run(() =>
            {
                foreach (var file in Directory.EnumerateFiles(frontend, "*", SearchOption.AllDirectories))
                {
                    ct.ThrowIfCancellationRequested();
                    var relative = Path.GetRelativePath(frontend, file);
                    var destination = Path.Combine(stage, "ThemeStudioFrontend", relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Overwrite is off because the stage is new, so an existing destination fails
                    // instead of being replaced.
                    File.Copy(file, destination, false);
                    using var original = File.OpenRead(file);
                    using var copy = File.OpenRead(destination);
                    // Both files are read back and their SHA-256 digests compared; any mismatch
                    // aborts the whole install.
                    if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(original), SHA256.HashData(copy)))
                        throw new IOException("La copie du module n’est pas intègre.");
                }
                if (!File.Exists(Path.Combine(stage, "ThemeStudioFrontend", "index.html")))
                    throw new InvalidDataException("Le module Theme Studio est incomplet.");
                File.Copy(Path.Combine(source, "RaltaRel.ThemeStudio.dll"), Path.Combine(stage, "RaltaRel.ThemeStudio.dll"));
                File.WriteAllText(Path.Combine(stage, "installed.json"), JsonSerializer.Serialize(new InstalledModule(version)));
            }, ct);
            // Checked again after the copy so a cancellation arriving at the end still stops
            // before the live folder is touched.
            ct.ThrowIfCancellationRequested();
            var previous = StudioDirectory + ".previous";
            // Clears a ".previous" folder left by an earlier run so the following move has a free
            // target.
            if (Directory.Exists(previous)) DeleteTree(previous);
            if (Directory.Exists(StudioDirectory))
            {
                CheckTree(StudioDirectory);
                Directory.Move(StudioDirectory, previous);
            }
            try
            {
                Directory.Move(stage, StudioDirectory);
            }
            catch
            {
                // If the stage cannot take the live name, the old install is moved back before the
                // error propagates.
                if (Directory.Exists(previous)) Directory.Move(previous, StudioDirectory);
                throw;
            }
            if (Directory.Exists(previous)) DeleteTree(previous);
        }
        finally
        {
            // After a successful swap the stage no longer exists, so this only cleans up after a
            // failure or cancellation.
            if (Directory.Exists(stage)) DeleteTree(stage);
        }
    }

    public void UninstallStudio()
    {
        if (Directory.Exists(StudioDirectory)) DeleteTree(StudioDirectory);
    }

    private void DeleteTree(string target)
    {
        var full = Path.GetFullPath(target);
        // Deletion is confined to folders inside Root; appending the separator stops a sibling
        // such as "RootOld" from matching the prefix.
        if (!full.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Suppression hors du dossier des applications refusée.");
        CheckTree(full);
        Directory.Delete(full, true);
    }

    public static void CheckTree(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException();
        // Walks from the folder up through every parent to the drive root, rejecting any reparse
        // point on the way.
        for (var d = new DirectoryInfo(path); d is not null; d = d.Parent)
            if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Un lien de dossier empêche cette opération.");
        // Each entry below is checked, files as well as folders, and subfolders are descended
        // recursively.
        foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Un lien de dossier empêche cette opération.");
            if (entry is DirectoryInfo child) CheckTree(child.FullName);
        }
    }
}

public sealed record TransferProgress(long Received, long Total, double BytesPerSecond, double? RemainingSeconds);
