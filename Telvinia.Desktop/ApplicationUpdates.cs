/*
 * Tracks whether this client version may run and drives its update through an immutable state
 * record against a pluggable backend. ApplicationUpdates holds the current ApplicationUpdateState,
 * replaces it through Set, which raises Changed, and gates each operation on the record's derived
 * flags. The expected order is CheckAsync, which asks for a release permission and, when refused,
 * for a package; then DownloadAsync; then ConfirmAndSchedule. Backend callbacks pass through the
 * injected dispatch action, and disposal cancels pending calls and suppresses further state
 * changes.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Telvinia.Core;

namespace Telvinia.Desktop;
public sealed record UpdateCandidate(string Version,long Bytes,string Notes);
/// <summary>
/// Stage takes the values idle, checking, current, available, blocked, offline, error, downloading,
/// ready and applying as set by ApplicationUpdates; the flags below derive from it.
/// </summary>
public sealed record ApplicationUpdateState(string Version,string Stage,string Status,string? AvailableVersion=null,long? DownloadBytes=null,int Progress=0,DateTimeOffset? LastChecked=null,DateTimeOffset?AuthorizedUntil=null,bool Installed=true,string? RequiredVersion=null,UpdateTransfer?Transfer=null,bool Refused=false){
/// <summary>
/// A null AuthorizedUntil compares false, so access stays denied until a check grants a window, and
/// it lapses once UTC time passes that window.
/// </summary>
public bool AccessAllowed=>AuthorizedUntil>DateTimeOffset.UtcNow;
public bool Denied=>Refused;
public bool Offline=>Stage=="offline";
/// <summary>
/// Version 1.2 with RequiredVersion 1.3 and an expired window gives true; a granted window makes it
/// false whatever the versions.
/// </summary>
public bool Mandatory=>!AccessAllowed&&RequiredVersion is not null&&RequiredVersion!=Version;
public bool Busy=>Stage is "checking" or "downloading";
/// <summary>
/// Checks are refused once a package is ready or applying, so a check cannot move the stage away
/// from a verified download.
/// </summary>
public bool CanCheck=>!Busy&&Stage is not ("ready" or "applying");
public bool CanDownload=>Installed&&!Busy&&AvailableVersion is not null&&Stage is not ("ready" or "applying");
public bool CanRestart=>Stage=="ready";
}
/// <summary>
/// ApplyAfterExit is called only after the user confirms a restart; DownloadAsync reports whole
/// percentages.
/// </summary>
public interface IApplicationUpdateBackend{bool Installed{get;}string Version{get;}Task<UpdateCandidate?> CheckAsync(CancellationToken cancellation);Task<ClientReleasePermission> PermissionAsync(CancellationToken cancellation);Task DownloadAsync(Action<int> progress,CancellationToken cancellation);void ApplyAfterExit();
/// <summary>Optional transfer progress reporting. Backends that do not expose transfer events simply leave it unused.</summary>
public Action<UpdateTransfer>?TransferObserver{get=>null;set{}}}
public sealed class ApplicationUpdates:IAsyncDisposable{private readonly CancellationTokenSource lifetime=new();private readonly IApplicationUpdateBackend backend;private readonly Action<Action>dispatch;private UpdateCandidate?candidate;private bool disposed;public event Action? Changed;
/// <summary>
/// The transfer observer only acts while the stage is downloading, so transfer events arriving
/// after completion or disposal are dropped.
/// </summary>
public ApplicationUpdateState State{get;private set;}public ApplicationUpdates(IApplicationUpdateBackend backend,Action<Action>?dispatch=null){this.backend=backend;this.dispatch=dispatch??(action=>action());State=new(backend.Version,"idle","Vérification de la version auprès du Serveur avant l’ouverture de TELVINIA…",Installed:backend.Installed);backend.TransferObserver=value=>this.dispatch(()=>{if(!disposed&&State.Stage=="downloading")Set(State with{Transfer=value});});}
/// <summary>
/// Changed never fires after disposal; quiet checks assign State directly to update without
/// notifying.
/// </summary>
private void Set(ApplicationUpdateState value){if(disposed)return;State=value;Changed?.Invoke();}
public Task CheckAsync()=>CheckAsync(false);
/// <summary>
/// A quiet check keeps the current stage and package visible while the server is queried, and
/// notifies only when a visible outcome changes.
/// </summary>
public async Task CheckAsync(bool quiet){
if(disposed||!State.CanCheck)return;
if(!quiet){candidate=null;Set(State with{Stage="checking",Status="Vérification de l’autorisation de cette version auprès du Serveur…",AvailableVersion=null,DownloadBytes=null});}
var before=State;
try{
var permission=await backend.PermissionAsync(lifetime.Token);
var now=DateTimeOffset.UtcNow;
// A permission not valid for this version right now falls to the generic catch, which revokes
// access.
if(!permission.ValidFor(backend.Version,now))throw new InvalidOperationException("Invalid release permission");
if(disposed)return;
// A package is looked up only when the server refuses this version on an installed app.
UpdateCandidate?candidate=backend.Installed&&!permission.Allowed?await backend.CheckAsync(lifetime.Token):null;
if(disposed)return;
// Offering a package other than the version the server requires is treated as a failure.
if(candidate is not null&&candidate.Version!=permission.LatestVersion)throw new InvalidOperationException("Release policy and package disagree");
this.candidate=candidate;
// Allowed gives current with access for ValidForSeconds from now, e.g. 300 means five minutes;
// refusal gives available with a package, blocked without one.
var next=State with{
Stage=permission.Allowed?"current":candidate is not null?"available":"blocked",
Status=permission.Allowed?"Version autorisée par le Serveur. TELVINIA est à jour.":"Mise à jour obligatoire : installez TELVINIA "+permission.LatestVersion+" pour accéder au Control Center.",
AvailableVersion=candidate?.Version,
DownloadBytes=candidate?.Bytes,
Progress=0,
LastChecked=DateTimeOffset.Now,
AuthorizedUntil=permission.Allowed?now.AddSeconds(permission.ValidForSeconds):null,
RequiredVersion=permission.LatestVersion,
Refused=!permission.Allowed
};
// AccessAllowed is compared because a renewed window can flip it even when the stage is unchanged.
if(!quiet||next.Stage!=before.Stage||next.AvailableVersion!=before.AvailableVersion||next.Refused!=before.Refused||next.AccessAllowed!=before.AccessAllowed)Set(next);else State=next;
}catch(Exception error)when(Transport(error)&&!lifetime.IsCancellationRequested){if(!disposed)Set(State with{Stage="offline", Status="Le serveur est injoignable. Vérifiez votre connexion ; une nouvelle tentative sera faite automatiquement.",LastChecked=DateTimeOffset.Now});}
catch(OperationCanceledException){if(!disposed)Set(State with{Stage="error",AuthorizedUntil=null,Status="Vérification interrompue. Accès bloqué jusqu’à une vérification réussie."});}
catch(Exception){if(!disposed)Set(State with{Stage="error",AuthorizedUntil=null,AvailableVersion=null,Status="Impossible de vérifier cette version auprès du Serveur. Une nouvelle tentative sera effectuée automatiquement.",LastChecked=DateTimeOffset.Now});}
}
/// <summary>
/// Connectivity failures, searched through inner exceptions, go to offline, which keeps
/// AuthorizedUntil; any other failure revokes access.
/// </summary>
public static bool Transport(Exception error)=>error switch{
HttpRequestException{StatusCode:null}=>true,
TaskCanceledException{InnerException:TimeoutException}=>true,
SocketException=>true,
IOException{InnerException:SocketException}=>true,
_=>error.InnerException is not null&&!ReferenceEquals(error.InnerException,error)&&Transport(error.InnerException)
};
/// <summary>
/// Requires a package from a prior check; transfer and progress are reset before starting.
/// </summary>
public async Task DownloadAsync(){if(disposed||!State.CanDownload||candidate is null)return;Set(State with{Stage="downloading",Status="Téléchargement et vérification du paquet…",Transfer=null,Progress=0});
// A late 105 after the stage left downloading is dropped; during download it shows 100.
try{await backend.DownloadAsync(value=>dispatch(()=>{if(State.Stage=="downloading")Set(State with{Progress=Math.Clamp(value,0,100)});}),lifetime.Token);if(!disposed)Set(State with{Stage="ready",Status="Mise à jour vérifiée. Installez-la et redémarrez TELVINIA pour débloquer l’application.",Progress=100});}
catch(OperationCanceledException){if(!disposed)Set(State with{Stage="error",Status="Téléchargement interrompu. Aucune mise à jour n’a été appliquée."});}
catch{if(!disposed)Set(State with{Stage="error",Status="Le téléchargement ou le contrôle d’intégrité a échoué. Aucune mise à jour n’a été appliquée."});}
}
/// <summary>
/// canRestart is checked before confirm, so no confirmation is asked when a restart is impossible;
/// if ApplyAfterExit throws, the stage stays ready for a retry.
/// </summary>
public bool ConfirmAndSchedule(Func<bool> canRestart,Func<bool> confirm){if(disposed||!State.CanRestart||!canRestart()||!confirm())return false;try{backend.ApplyAfterExit();Set(State with{Stage="applying",Status="Fermeture de la session puis installation de la mise à jour…"});return true;}catch{Set(State with{Stage="ready",Status="Le redémarrage de mise à jour n’a pas pu être préparé. Vous pouvez réessayer."});return false;}}
/// <summary>
/// disposed is set before cancelling so catch blocks reached through the cancellation skip state
/// updates.
/// </summary>
public ValueTask DisposeAsync(){disposed=true;backend.TransferObserver=null;lifetime.Cancel();lifetime.Dispose();return ValueTask.CompletedTask;}}
