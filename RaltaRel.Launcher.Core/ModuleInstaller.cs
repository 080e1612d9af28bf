/*
 * Downloads a module package described by a release record and checks it against the release's
 * declared size and SHA-256. It extracts only the package's lib subfolder into a staging folder
 * under Root, moves that into versions/<version>, then records the version in installed.json.
 * InstalledVersion reads that registry back, and Uninstall removes the versions tree and the
 * registry. InstallAsync calls Validate before any network access and checks Root for directory
 * links before writing anything.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaltaRel.Launcher.Core;
/// <summary>
/// Serialized shape of installed.json, which holds only the version string.
/// </summary>
public sealed record InstalledModule(string Version);
public sealed class ModuleInstaller(string root, HttpClient http)
{
    /// <summary>
    /// Resolved once to an absolute path so the prefix comparisons in Uninstall compare full paths.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);
    public string? InstalledVersion
    {
        // Returns null instead of throwing when the registry is missing, unreadable or malformed,
        // fails ValidVersion, or names a version whose executable is gone. Exceptions of other
        // types still propagate.
        get { try { var v = JsonSerializer.Deserialize<InstalledModule>(File.ReadAllText(Path.Combine(Root,"installed.json")))?.Version; return v is not null&&ValidVersion(v)&&File.Exists(Executable(v)) ? v : null; } catch(Exception e)when(e is IOException or JsonException or UnauthorizedAccessException){ return null; } }
    }
    /// <summary>
    /// Validating first keeps separators or ".." out of the combined path, so "1.2.3" can only
    /// resolve to Root\versions\1.2.3\TELVINIA.exe.
    /// </summary>
    public string Executable(string version){ if(!ValidVersion(version))throw new InvalidDataException("Version invalide."); return Path.Combine(Root,"versions",version,"TELVINIA.exe"); }
    public void Uninstall()
    {
        if(!Directory.Exists(Root))return; RejectReparsePoints(Root); var versions=Path.GetFullPath(Path.Combine(Root,"versions"));
        // Requires versions to be a strict child of Root. Trimming and then appending one
        // separator stops a sibling such as "C:\AppX" from matching the prefix "C:\App".
        if(!versions.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new IOException("Chemin de désinstallation refusé.");
        if(Directory.Exists(versions)){ LocalApplications.CheckTree(versions); Directory.Delete(versions,true); }
        // A registry file that is itself a link is refused rather than deleted.
        var registry=Path.Combine(Root,"installed.json"); if(File.Exists(registry)){ if(File.GetAttributes(registry).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Lien de registre refusé."); File.Delete(registry); }
    }
    /// <summary>
    /// Accepts three dot-separated groups of 1–5 digits, optionally followed by "-preview." and up
    /// to 8 digits. \A and \z anchor the whole string, so "1.2.3-preview.4" passes while "1.2" or a
    /// trailing newline fails.
    /// </summary>
    public static bool ValidVersion(string value)=>Regex.IsMatch(value,@"\A\d{1,5}\.\d{1,5}\.\d{1,5}(?:-preview\.\d{1,8})?\z");
    public static void Validate(ModuleRelease release)
    {
        // The file name must embed the same version, the hash must be 64 hex characters (32
        // bytes), and the size must lie in (0, 200 MiB].
        if(!ValidVersion(release.Version)||release.FileName!="RaltaRel.ControlCenter-"+release.Version+".nupkg"||release.Sha256.Length!=64||!release.Sha256.All(Char.IsAsciiHexDigit)||release.Size is<=0 or>200*1024*1024)
            throw new InvalidDataException("Catalogue d’installation invalide.");
        var expectedPath="launcher-api/telvinia/package?version="+Uri.EscapeDataString(release.Version);
        // The download URL must equal the escaped package path resolved against one of the two
        // LauncherClient origins; anything else is refused.
        if(!Uri.TryCreate(release.DownloadUrl,UriKind.Absolute,out var uri)||uri!=new Uri(LauncherClient.Origin,expectedPath)&&uri!=new Uri(LauncherClient.DeveloperOrigin,expectedPath))
            throw new InvalidDataException("Adresse de distribution refusée.");
    }
    public async Task InstallAsync(ModuleRelease release,Action<TransferProgress> progress,CancellationToken ct,Func<string,CancellationToken,Task<HttpResponseMessage>>? authorizedDownload=null)
    {
        // Each install gets its own staging folder under Root, and the finally block deletes it
        // whether the install succeeds or fails.
        Validate(release); Directory.CreateDirectory(Root); RejectReparsePoints(Root); var staging=Path.Combine(Root,"stage-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
        try{
            var archive=Path.Combine(staging,"package.nupkg");
            // ResponseHeadersRead lets the body stream instead of being buffered. When
            // authorizedDownload is supplied, it replaces the plain client call.
            using var response=authorizedDownload is null ? await http.GetAsync(release.DownloadUrl,HttpCompletionOption.ResponseHeadersRead,ct) : await authorizedDownload(release.DownloadUrl,ct); response.EnsureSuccessStatusCode();
            // A declared Content-Length is checked up front. Without one, the size limit is
            // enforced during the copy.
            if(response.Content.Headers.ContentLength is {} declared&&declared!=release.Size)throw new InvalidDataException("Taille de téléchargement incorrecte.");
            await using(var input=await response.Content.ReadAsStreamAsync(ct))await using(var output=new FileStream(archive,FileMode.CreateNew,FileAccess.Write,FileShare.None,64*1024,true)){
            var buffer=new byte[64*1024]; long received=0; var watch=Stopwatch.StartNew(); double last=-1;
            while(true){
                // A fresh linked source per read makes the 30 seconds an idle limit for each read,
                // not for the whole download.
                using var idle=CancellationTokenSource.CreateLinkedTokenSource(ct); idle.CancelAfter(TimeSpan.FromSeconds(30));
                var read=await input.ReadAsync(buffer,idle.Token); if(read==0)break; received+=read; if(received>release.Size)throw new InvalidDataException("Taille limite dépassée.");
                // Progress is reported at most every 0.25 s, plus once on reaching the full size.
                // Speed is bytes over elapsed seconds, floored at 0.01 s: 5,000,000 of 20,000,000
                // bytes after 2 s gives 2,500,000 B/s and 6 s remaining.
                await output.WriteAsync(buffer.AsMemory(0,read),ct); var s=watch.Elapsed.TotalSeconds; if(s-last>=.25||received==release.Size){var speed=received/Math.Max(.01,s);progress(new(received,release.Size,speed,speed>0?(release.Size-received)/speed:null));last=s;}
            }
            // Catches streams that end before the declared size.
            if(received!=release.Size)throw new InvalidDataException("Téléchargement incomplet.");
            }
            // The hash is computed over the bytes written to disk and compared in constant time
            // with the catalogue value.
            await using(var verify=File.OpenRead(archive)){ var hash=await SHA256.HashDataAsync(verify,ct); if(!CryptographicOperations.FixedTimeEquals(hash,Convert.FromHexString(release.Sha256)))throw new InvalidDataException("L’intégrité du paquet ne peut pas être confirmée."); }
            var content=Path.Combine(staging,"content"); await Task.Run(()=>Extract(archive,content,ct),ct);
            if(!File.Exists(Path.Combine(content,"TELVINIA.exe")))throw new InvalidDataException("Exécutable TELVINIA absent du paquet.");
            // An existing version is never overwritten. Cancellation is checked one last time
            // before the move, after which the install runs to completion.
            var versions=Path.Combine(Root,"versions"); Directory.CreateDirectory(versions);RejectReparsePoints(versions);var destination=Path.Combine(versions,release.Version); if(Directory.Exists(destination))throw new IOException("Cette version existe déjà. Supprimez-la depuis le gestionnaire après avoir fermé TELVINIA."); ct.ThrowIfCancellationRequested();Directory.Move(content,destination);
            // Writing to a .new file and then moving it over installed.json replaces the registry
            // rather than truncating it in place.
            var registry=Path.Combine(Root,"installed.json.new");File.WriteAllText(registry,JsonSerializer.Serialize(new InstalledModule(release.Version)));File.Move(registry,Path.Combine(Root,"installed.json"),true);
        }finally{ if(Directory.Exists(staging))Directory.Delete(staging,true); }
    }
    /// <summary>
    /// Only entries at lib/&lt;folder&gt;/… are kept, with the first two segments dropped, so
    /// "lib/net8.0/a/b.dll" becomes destination\a\b.dll.
    /// </summary>
    public static void Extract(string archive,string destination,CancellationToken ct)
    {
        Directory.CreateDirectory(destination);RejectReparsePoints(destination);var fullDestination=Path.GetFullPath(destination);var root=fullDestination+Path.DirectorySeparatorChar;using var zip=ZipFile.OpenRead(archive);
        if(zip.Entries.Count>10000)throw new InvalidDataException("Paquet trop volumineux.");
        long total=0;var written=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var entry in zip.Entries){
            ct.ThrowIfCancellationRequested();
            var parts=entry.FullName.Split('/');if(parts.Length<3||parts[0]!="lib")continue;
            var relative=String.Join('/',parts.Skip(2));if(relative.Length==0)continue;
            // Rejects backslashes, colons, "." or ".." segments, and segments with trailing spaces
            // or dots. Also rejects Unix symlink mode 0xA000 in the high attribute bits and the
            // 0x400 reparse attribute.
            if(relative.Contains('\\')||relative.Contains(':')||relative.Split('/').Any(p=>p is "."or".."||p.TrimEnd([' ','.'])!=p)||(entry.ExternalAttributes>>16&0xF000)==0xA000||(entry.ExternalAttributes&0x400)!=0)
                throw new InvalidDataException("Chemin de paquet refusé.");
            // The case-insensitive set rejects two entries that map to one path, such as "A.dll"
            // and "a.dll".
            var target=Path.GetFullPath(Path.Combine(destination,relative));if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!written.Add(target))
                throw new InvalidDataException("Chemin de paquet ambigu.");
            // Declared uncompressed sizes are capped at 600 MiB in total. Each copy is also
            // counted against entry.Length, so an entry yielding more or fewer bytes fails.
            // CreateNew refuses an existing file.
            if(entry.FullName.EndsWith('/'))Directory.CreateDirectory(target);else{total+=entry.Length;if(total>600*1024*1024||zip.Entries.Count>10000)throw new InvalidDataException("Paquet trop volumineux.");Directory.CreateDirectory(Path.GetDirectoryName(target)!);using var input=entry.Open();using var output=new FileStream(target,FileMode.CreateNew);var buffer=new byte[64*1024];long entryBytes=0;int read;while((read=input.Read(buffer))>0){ct.ThrowIfCancellationRequested();entryBytes+=read;if(entryBytes>entry.Length)throw new InvalidDataException("Taille d’archive incohérente.");output.Write(buffer,0,read);}if(entryBytes!=entry.Length)throw new InvalidDataException("Fichier d’archive incomplet.");}
        }
    }
    /// <summary>
    /// Walks from path up to the drive root, checking every directory that exists.
    /// </summary>
    private static void RejectReparsePoints(string path){for(var d=new DirectoryInfo(path);d is not null;d=d.Parent)if(d.Exists&&d.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Un lien de dossier empêche une installation sûre.");}
}
