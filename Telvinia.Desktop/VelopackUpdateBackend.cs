/*
 * Implements the update backend on Velopack, using a fixed feed on the "win" channel with
 * downgrades disallowed. Downloads go through MeasuredUpdateDownloader, so TransferObserver sees
 * progress. CheckAsync stores the found UpdateInfo in available. DownloadAsync and ApplyAfterExit
 * throw InvalidOperationException without it, and both run Validate and the package checksum again
 * before acting. PermissionAsync separately fetches the release policy for the current version.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;
using Telvinia.Core;
using Velopack;
using Velopack.Sources;
namespace Telvinia.Desktop;

public sealed class VelopackUpdateBackend : IApplicationUpdateBackend {
 /// <summary>
 /// Shared by all policy requests, with a 10 s timeout and a 16 KB cap on the response body.
 /// </summary>
 private static readonly HttpClient policyClient = new(ServerHttp.CreateHandler(false, false)) { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 16 * 1024 };
 public const string PackageId = "RaltaRel.TELVINIA", FeedUrl = "https://updates.example/telvinia-updates/", InstallerUrl = "https://updates.example/telvinia-updates/RaltaRel.TELVINIA-Setup.exe";
 private sealed class VerifiedUpdateManager : UpdateManager {
 public VerifiedUpdateManager(IFileDownloader downloader) : base(new SimpleWebSource(FeedUrl, downloader, 0.5), new UpdateOptions { AllowVersionDowngrade = false, ExplicitChannel = "win" }) { }
 /// <summary>
 /// Exposes the base class's protected checksum check so it can run again after download and before
 /// apply.
 /// </summary>
 public Task ReverifyAsync(VelopackAsset asset) => VerifyPackageChecksumAsync(asset);
 }
 private readonly VerifiedUpdateManager manager; private UpdateInfo? available;
 public Action<UpdateTransfer>? TransferObserver { get; set; }
 public bool Installed => manager.IsInstalled && !manager.IsPortable;
 /// <summary>
 /// Falls back to the assembly's informational version with its "+" suffix removed, then to a
 /// French development label.
 /// </summary>
 public string Version => manager.CurrentVersion?.ToString() ?? typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "Version de développement";
 public VelopackUpdateBackend() => manager = new(new MeasuredUpdateDownloader(() => TransferObserver));
 public async Task<ClientReleasePermission> PermissionAsync(CancellationToken cancellation) {
 using var response = await policyClient.GetAsync("https://updates.example/telvinia-updates/policy.json?version=" + Uri.EscapeDataString(Version), cancellation);
 response.EnsureSuccessStatusCode();
 // Any media type other than application/json is rejected before parsing, and a null deserialized
 // body also throws.
 if (response.Content.Headers.ContentType?.MediaType != "application/json") throw new InvalidOperationException("Invalid release policy");
 return await response.Content.ReadFromJsonAsync<ClientReleasePermission>(cancellation) ?? throw new InvalidOperationException("Empty release policy");
 }
 public async Task<UpdateCandidate?> CheckAsync(CancellationToken cancellation) {
 available = await manager.CheckForUpdatesAsync().WaitAsync(cancellation);
 // The candidate carries the target's version, its size and its release notes, with empty text
 // when the notes are missing.
 if (available is null) return null; Validate(available); var e = available.TargetFullRelease; return new(e.Version.ToString(), e.Size, e.NotesMarkdown ?? "");
 }
 private void Validate(UpdateInfo update) {
 // Requires a non-downgrade with a matching package id and a known current version strictly lower
 // than the target. The size must be from 1 byte to 512 MiB.
 var e = update.TargetFullRelease; var valid = !update.IsDowngrade && e.PackageId == PackageId && manager.CurrentVersion is not null && e.Version > manager.CurrentVersion && e.Size > 0 && e.Size <= 512L*1024L*1024L;
 // The file name must be a bare name matching the full package pattern with no directory part, and
 // SHA256 must be exactly 64 hex digits. Any failure throws.
 if (!valid || !Regex.IsMatch(e.FileName, @"\ARaltaRel\.TELVINIA-[A-Za-z0-9.+-]+-full\.nupkg\z", RegexOptions.CultureInvariant) || Path.GetFileName(e.FileName) != e.FileName || !Regex.IsMatch(e.SHA256 ?? "", @"\A[a-fA-F0-9]{64}\z", RegexOptions.CultureInvariant)) throw new InvalidOperationException("Invalid update package");
 }
 public async Task DownloadAsync(Action<int> progress, CancellationToken cancellation) {
 var update = available ?? throw new InvalidOperationException(); Validate(update); await manager.DownloadUpdatesAsync(update, progress, cancellation);
 await manager.ReverifyAsync(update.TargetFullRelease);
 }
 /// <summary>
 /// The pending restart's version must equal the checked target. The checksum is re-verified
 /// synchronously, blocking the caller, before WaitExitThenApplyUpdates is scheduled.
 /// </summary>
 public void ApplyAfterExit() { var update = available ?? throw new InvalidOperationException(); Validate(update); if (manager.UpdatePendingRestart?.Version != update.TargetFullRelease.Version) throw new InvalidOperationException(); manager.ReverifyAsync(update.TargetFullRelease).GetAwaiter().GetResult(); manager.WaitExitThenApplyUpdates(update.TargetFullRelease, false, true, []); }
}
