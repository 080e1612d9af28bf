using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaltaRel.ThemeStudio;

/// <summary>A theme project: its templates and styles (relative path -> text) and its assets (path -> data: URI).</summary>
public sealed partial class StudioWorkspace
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public int Id { get; set; }
    public string Revision { get; set; } = "";
    public string Name { get; init; } = "";
    public Dictionary<string, string> Files { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Assets { get; init; } = new(StringComparer.Ordinal);

    public static StudioWorkspace Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Le projet n’est pas un objet valide.");
        var workspace = new StudioWorkspace
        {
            Id = value.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number ? id.GetInt32() : 0,
            Revision = value.TryGetProperty("revision", out var revision) && revision.ValueKind == JsonValueKind.String ? revision.GetString()! : "",
            Name = value.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()!.Trim() : ""
        };
        if (workspace.Name.Length is < 1 or > 160)
            throw new InvalidDataException("Le nom du projet doit compter de 1 à 160 caractères.");
        foreach (var (path, text) in Entries(value, "files"))
        {
            if (path.Length is < 1 or > 200 || path.Contains('\\') || path.Contains(':') || path.StartsWith('/')
                || path.Split('/').Any(part => part is "" or "." or ".."))
                throw new InvalidDataException("Chemin de fichier refusé : " + path);
            workspace.Files[path] = text;
        }
        foreach (var (path, uri) in Entries(value, "assets"))
        {
            ValidateAsset(path, uri);
            workspace.Assets[path] = uri;
        }
        return workspace;
    }

    private static IEnumerable<(string, string)> Entries(JsonElement value, string property)
    {
        if (!value.TryGetProperty(property, out var entries) || entries.ValueKind == JsonValueKind.Null) yield break;
        if (entries.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Le contenu du projet est invalide.");
        foreach (var entry in entries.EnumerateObject())
            yield return (entry.Name, entry.Value.ValueKind == JsonValueKind.String
                ? entry.Value.GetString()!
                : throw new InvalidDataException("Le contenu de " + entry.Name + " est invalide."));
    }

    public string Serialize() => JsonSerializer.Serialize(this, Web);

    [GeneratedRegex(@"\Aassets/[a-z0-9-]+\.(png|jpg|jpeg|webp|gif|avif|woff2|ico)\z", RegexOptions.CultureInvariant)]
    private static partial Regex AssetPath();

    internal static string Mime(string extension) => extension switch
    {
        "jpg" or "jpeg" => "image/jpeg",
        "woff2" => "font/woff2",
        "ico" => "image/x-icon",
        _ => "image/" + extension
    };

    public static void ValidateAsset(string path, string dataUri)
    {
        var match = AssetPath().Match(path);
        if (!match.Success) throw new InvalidDataException("Ressource refusée : " + path);
        var prefix = "data:" + Mime(match.Groups[1].Value) + ";base64,";
        var bytes = new byte[dataUri.Length];
        if (!dataUri.StartsWith(prefix, StringComparison.Ordinal)
            || !Convert.TryFromBase64String(dataUri[prefix.Length..], bytes, out var length))
            throw new InvalidDataException("Contenu de ressource invalide : " + path);
        if (length > 1024 * 1024) throw new InvalidDataException(path + " dépasse 1 Mo.");
    }
}
