/*
 * Turns an ApplicationUpdates instance into the update state and commands the launcher UI uses.
 * The constructor uses the Velopack backend when none is given, and its default dispatcher posts
 * each notification to the WPF application dispatcher. Every state change goes through OnChanged,
 * which keeps the failure text while the stage is "error" and then raises Changed. Updates
 * rebuilds a LauncherUpdateState with French status text on each read. Commands pass straight
 * through to ApplicationUpdates.
 */
using System.IO;
using RaltaRel.Launcher.Core;

namespace Telvinia.Desktop;
public sealed class LauncherRuntime:ILauncherRuntime,IAsyncDisposable{
 private readonly ApplicationUpdates updates;
 private readonly bool bundledModule;
 /// <summary>
 /// The failure text from the first change that reached stage "error". It is reused for later error
 /// notifications and cleared only when a change reports any other stage.
 /// </summary>
 private string? updateFailure;
 public event Action? Changed;
 public LauncherRuntime(IApplicationUpdateBackend? backend=null,Action<Action>? dispatch=null,bool bundledModule=true){this.bundledModule=bundledModule;updates=new ApplicationUpdates(backend??new VelopackUpdateBackend(),dispatch??(a=>System.Windows.Application.Current.Dispatcher.BeginInvoke(a)));updates.Changed+=OnChanged;}
 /// <summary>
 /// The text is built from an exception whose "DiagnosticCode" data entry is the state's Status.
 /// </summary>
 private void OnChanged(){var state=updates.State;if(state.Stage=="error" && updateFailure is null)updateFailure=PublicFailure.Describe(new InvalidOperationException{Data={["DiagnosticCode"]=state.Status}},"updates");else if(state.Stage!="error")updateFailure=null;Changed?.Invoke();}
 public string ModuleVersion=>updates.State.Version;
 public bool HasBundledModule=>bundledModule;
 /// <summary>
 /// A bundled module sits next to the launcher in AppContext.BaseDirectory; otherwise it is in the
 /// Modules subfolder there.
 /// </summary>
 public string ModuleExecutable=>bundledModule?Path.Combine(AppContext.BaseDirectory,"TELVINIA.exe"):Path.Combine(AppContext.BaseDirectory,"Modules","TELVINIA.exe");
 /// <summary>
 /// Both branches map Stage to the same message, and any unlisted stage gets the preparation text.
 /// They differ only in transfer data: when Transfer is present, a missing TotalBytes falls back to
 /// DownloadBytes and then to 0, so TotalBytes null with DownloadBytes 2048 gives 2048.
 /// </summary>
 public LauncherUpdateState Updates=>updates.State is var u && u.Transfer is {} t
  ?new(u.Version,u.Stage,u.Stage=="error"?updateFailure??"La mise à jour a rencontré un problème. Code : WELVAVEL-UPDATE.":u.Stage=="checking"?"Recherche de mises à jour…":u.Stage=="current"?"Votre application est à jour.":u.Stage=="available"?"Une nouvelle version est disponible.":u.Stage=="blocked"?"Mettez à jour pour continuer.":u.Stage=="downloading"?"Téléchargement de la mise à jour…":u.Stage=="ready"?"La mise à jour est prête à être installée.":u.Stage=="applying"?"Redémarrage en cours…":u.Stage=="offline"?"Serveur injoignable. Vous pouvez continuer hors ligne.":"Préparation…",u.AccessAllowed,u.CanCheck,u.CanDownload,u.CanRestart,u.Progress,u.AvailableVersion,new(t.ReceivedBytes,t.TotalBytes??u.DownloadBytes??0L,t.BytesPerSecond,t.RemainingSeconds),u.Denied,u.Offline)
  :new(u.Version,u.Stage,u.Stage=="error"?updateFailure??"La mise à jour a rencontré un problème. Code : WELVAVEL-UPDATE.":u.Stage=="checking"?"Recherche de mises à jour…":u.Stage=="current"?"Votre application est à jour.":u.Stage=="available"?"Une nouvelle version est disponible.":u.Stage=="blocked"?"Mettez à jour pour continuer.":u.Stage=="downloading"?"Téléchargement de la mise à jour…":u.Stage=="ready"?"La mise à jour est prête à être installée.":u.Stage=="applying"?"Redémarrage en cours…":u.Stage=="offline"?"Serveur injoignable. Vous pouvez continuer hors ligne.":"Préparation…",u.AccessAllowed,u.CanCheck,u.CanDownload,u.CanRestart,u.Progress,u.AvailableVersion,null,u.Denied,u.Offline);
 public Task CheckAsync()=>updates.CheckAsync();
 public Task CheckQuietlyAsync()=>updates.CheckAsync(true);
 public Task DownloadAsync()=>updates.DownloadAsync();
 /// <summary>
 /// Both callbacks given to ConfirmAndSchedule return true, and its result is returned unchanged.
 /// </summary>
 public bool ScheduleRestart()=>updates.ConfirmAndSchedule(()=>true,()=>true);
 /// <summary>
 /// The handler is removed before disposal, so changes raised while updates shuts down no longer
 /// reach this instance's Changed listeners.
 /// </summary>
 public async ValueTask DisposeAsync(){updates.Changed-=OnChanged;await updates.DisposeAsync();}
}
