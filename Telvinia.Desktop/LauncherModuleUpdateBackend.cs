/*
 * Wraps another update backend so that version and release permission come from it, while package
 * checks find nothing and downloads or restarts throw; with Installed false, ApplicationUpdates
 * never downloads here and a refused version ends blocked.
 */
using Telvinia.Core;

namespace Telvinia.Desktop;

public sealed class LauncherModuleUpdateBackend(IApplicationUpdateBackend authority) : IApplicationUpdateBackend
{
    public bool Installed => false;
    public string Version => authority.Version;
    public Task<ClientReleasePermission> PermissionAsync(CancellationToken cancellation) => authority.PermissionAsync(cancellation);
    public Task<UpdateCandidate?> CheckAsync(CancellationToken cancellation) => Task.FromResult<UpdateCandidate?>(null);
    public Task DownloadAsync(Action<int> progress, CancellationToken cancellation) => throw new InvalidOperationException("Mise à jour gérée par le launcher.");
    public void ApplyAfterExit() => throw new InvalidOperationException("Redémarrage géré par le launcher.");
}
