/*
 * Records describing a managed remote file and its saved versions.
 */
namespace Telvinia.Core;

public sealed record ManagedFileInfo(string Path, bool Exists, long Bytes, string Sha256);

public sealed record FileVersion(
    string Id, string Path, long Bytes, string Sha256, DateTimeOffset CreatedAt,
    long ActorId, string Reason)
{
    /// <summary>
    /// Maps known reason codes to French display labels; unknown codes are shown unchanged.
    /// </summary>
    public string ReasonLabel => Reason switch
    {
        "before-upload" => "Avant remplacement",
        "before-remove" => "Avant retrait",
        "before-restore" => "Avant restauration",
        "manual" => "Sauvegarde manuelle",
        _ => Reason
    };
}
