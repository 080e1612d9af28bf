/*
 * Drives LauncherRuntime's update check against a scripted in-memory backend and reads the stage,
 * status text and access flags it reports. Each test builds a Backend whose Permission delegate
 * and Candidate pick the scenario, then runs CheckAsync once and inspects runtime.Updates. The
 * dispatcher handed to the runtime runs each callback at once, so the tests never wait for queued
 * work.
 */
using Telvinia.Core;
using Telvinia.Desktop;

namespace RaltaRel.Tests;

public class DesktopUpdatesTests
{
    /// <summary>
    /// Fakes the update backend. The installed version is fixed at 1.0.0, and permission comes from
    /// a replaceable delegate so a test can either return or throw. CheckAsync hands back whatever
    /// Candidate holds, DownloadAsync reports 40 percent once and finishes, and ApplyAfterExit only
    /// records that it ran.
    /// </summary>
    sealed class Backend : IApplicationUpdateBackend
    {
        /// <summary>
        /// The default passes 1.0.0 in both version slots with a fresh timestamp, which
        /// D2_AllowedVersionIsCurrent expects to be read as current.
        /// </summary>
        public Func<ClientReleasePermission> Permission = () => ClientReleasePermission.For("1.0.0", "1.0.0", DateTimeOffset.UtcNow);
        public UpdateCandidate? Candidate;
        public bool Applied;
        public bool Installed => true;
        public string Version => "1.0.0";
        public Task<ClientReleasePermission> PermissionAsync(CancellationToken cancellation) => Task.FromResult(Permission());
        public Task<UpdateCandidate?> CheckAsync(CancellationToken cancellation) => Task.FromResult(Candidate);
        public Task DownloadAsync(Action<int> progress, CancellationToken cancellation) { progress(40); return Task.CompletedTask; }
        public void ApplyAfterExit() => Applied = true;
    }

    static async Task<LauncherRuntime> Checked(Backend backend)
    {
        var runtime = new LauncherRuntime(backend, action => action());
        await runtime.CheckAsync();
        return runtime;
    }

    /// <summary>
    /// Keeps the first version at 1.0.0 and varies only the second, the one this helper's name
    /// calls the latest.
    /// </summary>
    static ClientReleasePermission Latest(string version) => ClientReleasePermission.For("1.0.0", version, DateTimeOffset.UtcNow);

    [Fact]
    public async Task D2_AllowedVersionIsCurrent()
    {
        var backend = new Backend();
        var runtime = new LauncherRuntime(backend, action => action());
        var changes = 0;
        runtime.Changed += () => changes++;
        await runtime.CheckAsync();
        Assert.Equal(("current", "Votre application est à jour.", true), (runtime.Updates.Stage, runtime.Updates.Status, runtime.Updates.AccessAllowed));
        Assert.Equal("1.0.0", runtime.ModuleVersion);
        // Changed must fire at least twice during one check; the exact count is not pinned, so
        // extra notifications also pass.
        Assert.True(changes >= 2);
    }

    [Fact]
    public async Task D2_NewerReleaseDownloadedAndApplied()
    {
        var backend = new Backend { Permission = () => Latest("1.1.0"), Candidate = new("1.1.0", 1000, "") };
        var runtime = await Checked(backend);
        Assert.Equal(("available", "1.1.0", true, false), (runtime.Updates.Stage, runtime.Updates.AvailableVersion, runtime.Updates.CanDownload, runtime.Updates.AccessAllowed));
        Assert.False(runtime.ScheduleRestart());

        await runtime.DownloadAsync();
        // The backend only ever reports 40, yet Progress must read 100 once the download is done,
        // so completion sets the value itself.
        Assert.Equal(("ready", 100, true), (runtime.Updates.Stage, runtime.Updates.Progress, runtime.Updates.CanRestart));
        Assert.True(runtime.ScheduleRestart());
        Assert.Equal("applying", runtime.Updates.Stage);
        Assert.True(backend.Applied);
    }

    [Fact]
    public async Task D2_RefusedVersionWithoutCandidateIsBlocked()
    {
        // The latest version is newer but there is no candidate to download, so the runtime must
        // block rather than offer an update.
        var runtime = await Checked(new Backend { Permission = () => Latest("1.1.0") });
        Assert.Equal(("blocked", true, false, false), (runtime.Updates.Stage, runtime.Updates.Denied, runtime.Updates.AccessAllowed, runtime.Updates.CanDownload));
    }

    [Fact]
    public async Task D2_FailuresGiveNoAccess()
    {
        var offline = await Checked(new Backend { Permission = () => throw new HttpRequestException("dns") });
        Assert.Equal(("offline", true, false), (offline.Updates.Stage, offline.Updates.Offline, offline.Updates.AccessAllowed));

        // Each case must end in the error stage with no access and no offered version: a policy
        // exception, a first version of 0.9.0, a permission checked five minutes ago, and a
        // candidate (1.2.0) that differs from the permitted 1.1.0.
        foreach (var backend in new[] {
            new Backend { Permission = () => throw new InvalidOperationException("policy") },
            new Backend { Permission = () => ClientReleasePermission.For("0.9.0", "1.0.0", DateTimeOffset.UtcNow) },
            new Backend { Permission = () => Latest("1.0.0") with { CheckedAt = DateTimeOffset.UtcNow.AddMinutes(-5) } },
            new Backend { Permission = () => Latest("1.1.0"), Candidate = new("1.2.0", 1000, "") } })
        {
            var runtime = await Checked(backend);
            Assert.Equal(("error", false, null), (runtime.Updates.Stage, runtime.Updates.AccessAllowed, runtime.Updates.AvailableVersion));
            // The pattern is anchored at both ends, so the status must be exactly the generic text
            // plus a reference of 12 uppercase hex digits, with none of the exception's own
            // message.
            Assert.Matches("^ZenviRix a rencontré un problème\\. Réessayez ou contactez l’assistance\\. Référence : WELVAVEL-[A-F0-9]{12}$", runtime.Updates.Status);
        }
    }
}
