// The libraries' one short example: Telvinia.Core reads this machine, and
// RaltaRel.Launcher.Core talks to the ZenviRix stand-in (stubs/), never to the network.
using System.Diagnostics;
using System.Text;
using RaltaRel.Launcher.Core;
using Telvinia.Core;
using ZenviRix.Stub;

// Runs the collector script through /bin/sh -c with both streams redirected, so this part needs a
// Unix-like system.
using var shell = Process.Start(new ProcessStartInfo("/bin/sh", ["-c", CollectorScript.Value]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
// Stderr is drained without being awaited, so the child can't block on a full error pipe while
// stdout is read to the end.
_ = shell.StandardError.ReadToEndAsync();
var output = await shell.StandardOutput.ReadToEndAsync();
await shell.WaitForExitAsync();
// Parsing starts once stdout is complete and the process has exited; the current time is passed as
// the snapshot's timestamp.
var snapshot = MetricsParser.Parse(output, DateTimeOffset.Now);
Console.WriteLine($"Système : {snapshot.Platform} ({snapshot.Uptime})");
Console.WriteLine($"CPU : total {snapshot.Cpu?.Total}, inactif {snapshot.Cpu?.Idle}");
Console.WriteLine($"Mémoire : {snapshot.MemoryPercent:F1} % ({snapshot.MemoryUsedGiB:F2} Gio), disque racine : {snapshot.DiskPercent} %");
Console.WriteLine($"Processus : {snapshot.Processes.Count}, premier : {snapshot.Processes.FirstOrDefault()?.Name}; services : {snapshot.Services.Count}");
Console.WriteLine($"Réseau : {snapshot.Network?.Scope ?? "aucune route par défaut"} {snapshot.Network?.Read} / {snapshot.Network?.Write} octets");
foreach (var volume in snapshot.Volumes) Console.WriteLine($"Volume {volume.Mount} ({volume.Device}) : {volume.UsedGiB:F1} / {volume.TotalGiB:F1} Gio");
// Reads /proc/loadavg directly, together with the processor count.
Console.WriteLine($"Charge : {HostStats.Load(File.ReadAllText("/proc/loadavg"), Environment.ProcessorCount)}");

// The server is given to LauncherClient and, below, as the HttpClient handler, so sign-in, package
// download and authorization are all answered by it.
var server = new ZenviRixServer(
    new StubAccount("alice@example.com", "mot-de-passe", "Alice Martin", ["telvinia", "theme-studio"]),
    new Dictionary<string, byte[]> { ["TELVINIA.exe"] = Encoding.UTF8.GetBytes("TELVINIA (exemple)") });
using var client = new LauncherClient(server);
await client.SignInPasswordAsync("alice@example.com", "mot-de-passe", CancellationToken.None);
var account = await client.HeartbeatAsync(CancellationToken.None);
Console.WriteLine($"Connecté : {account.DisplayName}, applications : {string.Join(", ", account.Applications)}");
await client.SignOutAsync(CancellationToken.None);
// In browser sign-in, server.Approve receives each URI the client would open, and status text goes
// to the console.
account = await client.SignInAsync(server.Approve, Console.WriteLine, CancellationToken.None);
Console.WriteLine($"Connecté par le navigateur : {account.DisplayName}");

// The temporary install folder is deleted in finally, whether or not installation and
// authorization succeed.
var folder = Directory.CreateTempSubdirectory("raltarel-example").FullName;
try
{
    var installer = new ModuleInstaller(Path.Combine(folder, "TELVINIA"), new HttpClient(server));
    await installer.InstallAsync(account.LauncherRelease, progress => { }, CancellationToken.None, client.DownloadTelviniaPackageAsync);
    Console.WriteLine($"TELVINIA {installer.InstalledVersion} installé : {installer.Executable(installer.InstalledVersion!)}");
    try
    {
        // Only HTTP and invalid-data failures become a message; the folder is passed to Describe
        // along with the action.
        await client.AuthorizeTelviniaAsync(installer.InstalledVersion!, CancellationToken.None);
    }
    catch (Exception error) when (error is HttpRequestException or InvalidDataException)
    {
        Console.WriteLine("Ouverture refusée : " + PublicFailure.Describe(error, "telvinia", folder));
    }
}
finally
{
    Directory.Delete(folder, true);
}
