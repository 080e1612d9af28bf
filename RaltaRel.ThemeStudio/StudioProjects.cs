using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaltaRel.ThemeStudio;

public sealed record StudioProjectEntry(string Slug, string DeploymentName, DateTimeOffset UpdatedAt);

public sealed record StudioVersion(string Id, string Label, string Kind, DateTimeOffset CreatedAt, StudioWorkspace? Workspace = null);

/// <summary>The local project store: one folder a project under the root, with its versions.</summary>
public sealed partial class StudioProjects(string root)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private sealed record ProjectName(string DeploymentName);

    public string Root { get; } = Path.GetFullPath(root);

    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaltaRel", "ThemeStudio", "Projects");

    [GeneratedRegex(@"\A[a-z0-9][a-z0-9-]{0,47}\z")]
    private static partial Regex SlugPattern();

    [GeneratedRegex(@"\A[a-f0-9]{32}\z")]
    private static partial Regex VersionPattern();

    public StudioProjectEntry[] List() => !Directory.Exists(Root) ? [] : Directory.EnumerateDirectories(Root)
        .Select(Path.GetFileName)
        .Where(slug => SlugPattern().IsMatch(slug!) && File.Exists(Path.Combine(Root, slug!, "workspace.json")))
        .Select(slug => new StudioProjectEntry(slug!, NameOf(Folder(slug!)),
            File.GetLastWriteTimeUtc(Path.Combine(Root, slug!, "workspace.json"))))
        .OrderByDescending(entry => entry.UpdatedAt)
        .ToArray();

    public (string slug, string deploymentName) Create(string name, StudioWorkspace workspace)
    {
        name = Named(name);
        var stem = new string(name.ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .Select(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '-').ToArray());
        stem = Regex.Replace(stem, "-+", "-").Trim('-');
        stem = stem.Length == 0 ? "projet" : stem[..Math.Min(40, stem.Length)].Trim('-');
        var slug = stem;
        for (var n = 2; Directory.Exists(Path.Combine(Root, slug)); n++) slug = stem + "-" + n;
        var folder = Directory.CreateDirectory(Path.Combine(Root, slug)).FullName;
        WriteName(folder, name);
        File.WriteAllText(Path.Combine(folder, "workspace.json"), workspace.Serialize());
        return (slug, name);
    }

    public (string deploymentName, StudioWorkspace workspace) Open(string slug)
    {
        var folder = Folder(slug);
        return (NameOf(folder), Read(Path.Combine(folder, "workspace.json")));
    }

    public bool Save(string slug, StudioWorkspace workspace)
    {
        var file = Path.Combine(Folder(slug), "workspace.json");
        var text = workspace.Serialize();
        if (File.ReadAllText(file) == text) return false;
        File.WriteAllText(file + ".new", text);
        File.Move(file + ".new", file, true);
        return true;
    }

    public void Rename(string slug, string name) => WriteName(Folder(slug), Named(name));

    public (string slug, string deploymentName) Duplicate(string slug, string name) => Create(name, Open(slug).workspace);

    public void Delete(string slug) => Directory.Delete(Folder(slug), true);

    public StudioVersion[] Versions(string slug)
    {
        var folder = Path.Combine(Folder(slug), "versions");
        return !Directory.Exists(folder) ? [] : Directory.EnumerateFiles(folder, "*.json")
            .Select(file => JsonSerializer.Deserialize<StudioVersion>(File.ReadAllText(file), Web)! with { Workspace = null })
            .OrderByDescending(version => version.CreatedAt)
            .ToArray();
    }

    public StudioVersion CreateVersion(string slug, string label, string kind, StudioWorkspace workspace)
    {
        label = label.Trim();
        if (label.Length > 120) throw new InvalidDataException("Le nom de la version dépasse 120 caractères.");
        var folder = Directory.CreateDirectory(Path.Combine(Folder(slug), "versions")).FullName;
        var version = new StudioVersion(Guid.NewGuid().ToString("N"), label.Length == 0 ? DateTime.Now.ToString("g") : label,
            kind, DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(folder, version.Id + ".json"),
            JsonSerializer.Serialize(version with { Workspace = workspace }, Web));
        return version;
    }

    public StudioVersion GetVersion(string slug, string id)
    {
        var file = Path.Combine(Folder(slug), "versions", id + ".json");
        if (!VersionPattern().IsMatch(id) || !File.Exists(file)) throw new InvalidDataException("Version introuvable.");
        using var document = JsonDocument.Parse(File.ReadAllText(file));
        return JsonSerializer.Deserialize<StudioVersion>(document.RootElement, Web)! with
        {
            Workspace = StudioWorkspace.Parse(document.RootElement.GetProperty("workspace"))
        };
    }

    public static (string name, StudioWorkspace workspace) ReadImport(string file)
    {
        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".json":
                var workspace = Read(file);
                return (workspace.Name, workspace);
            case ".zip":
                var name = Path.GetFileNameWithoutExtension(file);
                var files = new Dictionary<string, string>(StringComparer.Ordinal);
                var assets = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var zip = ZipFile.OpenRead(file))
                    foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
                    {
                        using var stream = new MemoryStream();
                        using (var input = entry.Open()) input.CopyTo(stream);
                        if (entry.FullName.StartsWith("assets/", StringComparison.Ordinal))
                            assets[entry.FullName] = "data:" + StudioWorkspace.Mime(Path.GetExtension(entry.FullName).TrimStart('.'))
                                + ";base64," + Convert.ToBase64String(stream.ToArray());
                        else
                            files[entry.FullName] = Encoding.UTF8.GetString(stream.ToArray());
                    }
                return (name, StudioWorkspace.Parse(JsonSerializer.SerializeToElement(new { name, files, assets })));
            default:
                throw new InvalidDataException("Ce fichier n’est ni un projet (.json) ni un thème (.zip).");
        }
    }

    public static void Export(string file, StudioWorkspace workspace)
    {
        if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            File.WriteAllText(file, workspace.Serialize());
            return;
        }
        if (!file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choisissez un fichier .zip ou .json.");
        using var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create);
        foreach (var (path, text) in workspace.Files)
            using (var writer = new StreamWriter(zip.CreateEntry(path).Open())) writer.Write(text);
        foreach (var (path, uri) in workspace.Assets)
            using (var output = zip.CreateEntry(path).Open())
                output.Write(Convert.FromBase64String(uri[(uri.IndexOf(',') + 1)..]));
    }

    private string Folder(string slug)
    {
        var folder = Path.Combine(Root, slug);
        if (!SlugPattern().IsMatch(slug) || !File.Exists(Path.Combine(folder, "workspace.json")))
            throw new InvalidDataException("Projet introuvable.");
        return folder;
    }

    private static string Named(string name) => name.Trim() is { Length: > 0 and <= 160 } trimmed
        ? trimmed
        : throw new InvalidDataException("Le nom du projet doit compter de 1 à 160 caractères.");

    private static void WriteName(string folder, string name) =>
        File.WriteAllText(Path.Combine(folder, "project.json"), JsonSerializer.Serialize(new ProjectName(name), Web));

    private static string NameOf(string folder) =>
        JsonSerializer.Deserialize<ProjectName>(File.ReadAllText(Path.Combine(folder, "project.json")), Web)?.DeploymentName
        ?? throw new InvalidDataException("Projet illisible.");

    private static StudioWorkspace Read(string file)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(file));
        return StudioWorkspace.Parse(document.RootElement);
    }
}
