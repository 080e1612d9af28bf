/*
 * Turns an exception into a user-facing message, a reference code and a kind, and appends a
 * diagnostic JSON line for it. Describe joins the message and reference that Parts builds. Kind
 * and the recursive Transport check decide the "offline" case, which supplies its own message.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RaltaRel.Launcher.Core;
/// <summary>
/// Kind is one of "session", "forbidden", "update", "offline" or "failure", as returned by Kind.
/// </summary>
public sealed record PublicFailureInfo(string Message,string Reference,bool ServerReference,string Kind);

public static class PublicFailure
{
    private const string Generic="ZenviRix a rencontré un problème. Réessayez ou contactez l’assistance.";
    public static string Describe(Exception error,string action,string? diagnosticsDirectory=null)
    {
        var f=Parts(error,action,diagnosticsDirectory); return f.Message+" Référence : "+f.Reference;
    }
    public static PublicFailureInfo Parts(Exception error,string action,string? diagnosticsDirectory=null)
    {
        // A reference taken from Data is kept only if it matches the prefix plus 12 uppercase hex
        // digits. Otherwise a local one is built from the first 12 hex digits of a GUID, and
        // ServerReference tells the two apart.
        var reference=error.Data.Contains("PublicReference")?error.Data["PublicReference"] as string:null;var serverReferenced=reference is not null&&Regex.IsMatch(reference,"^WELVAVEL-[A-F0-9]{12}$");
        if(!serverReferenced)reference="WELVAVEL-"+Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        var kind=Kind(error);
        try{
            var directory=diagnosticsDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RaltaRel","Launcher","Diagnostics");
            Directory.CreateDirectory(directory);var file=Path.Combine(directory,"errors.jsonl");
            // Past 1 MiB the log is moved to .previous, overwriting any older one, so at most two
            // files exist.
            if(File.Exists(file)&&new FileInfo(file).Length>1024*1024)File.Move(file,file+".previous",true);
            var frames=new StackTrace(error).GetFrames()?.Take(12).Select(frame=>frame.GetMethod()?.DeclaringType?.FullName+"."+frame.GetMethod()?.Name).ToArray();
            // The entry records type names, HResult and up to 12 method names, but not the
            // exception message.
            File.AppendAllText(file,JsonSerializer.Serialize(new{reference,identity=serverReferenced?"server":"local",kind,at=DateTimeOffset.UtcNow,action,code=error.Data.Contains("DiagnosticCode")?error.Data["DiagnosticCode"]as string:null,exception=error.GetType().FullName,hResult=error.HResult,frames})+Environment.NewLine);
        }catch(IOException){}catch(UnauthorizedAccessException){}
        var supplied=error.Data.Contains("PublicMessage")?error.Data["PublicMessage"]as string:null;
        // Precedence is the PublicMessage from Data, then an InvalidDataException message of 1–299
        // characters, then the offline text, then Generic.
        string? message=supplied is null&&error is InvalidDataException invalid&&(error.Message?.Length??0)is>0 and<300?invalid.Message:supplied;
        if(message is null&&kind=="offline")message="Le serveur ZenviRix est injoignable. Vérifiez votre connexion internet.";
        return new(message??Generic,reference,serverReferenced,kind);
    }
    /// <summary>
    /// Order matters: a 401, 403 or 426 status is matched before the transport check, and the
    /// PublicCode value is consulted only afterwards.
    /// </summary>
    private static string Kind(Exception error)=>error switch{
        HttpRequestException{StatusCode:HttpStatusCode.Unauthorized}=>"session",
        HttpRequestException{StatusCode:HttpStatusCode.Forbidden}=>"forbidden",
        HttpRequestException{StatusCode:HttpStatusCode.UpgradeRequired}=>"update",
        _ when Transport(error)=>"offline",
        _ when error.Data.Contains("PublicCode")&&error.Data["PublicCode"]as string=="launcher_update_required"=>"update",
        _=>"failure"
    };
    /// <summary>
    /// An HttpRequestException without a status means no response arrived. Inner exceptions are
    /// searched recursively, skipping one that refers back to itself.
    /// </summary>
    public static bool Transport(Exception error)=>error switch{
        HttpRequestException{StatusCode:null}=>true,
        TaskCanceledException when error.InnerException is TimeoutException=>true,
        SocketException=>true,
        _=>error.InnerException is{}inner&&!ReferenceEquals(inner,error)&&Transport(inner)
    };
}
