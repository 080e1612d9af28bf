/*
 * xUnit tests of the theme studio's workspace parsing, on-disk projects and import/export. Each
 * test gets a fresh temporary directory that Dispose deletes recursively. Theme builds a minimal
 * workspace with one template, one stylesheet whose text the caller picks, and one data-URI asset,
 * and tests compare files and assets after each round trip. The assertions fix the contract: slugs
 * derived from display names, Save reporting whether anything changed, version lists without
 * content, and InvalidDataException for bad slugs, version ids, paths, names and assets.
 */
using System.IO.Compression;
using System.Text.Json;
using RaltaRel.ThemeStudio;

namespace RaltaRel.Tests;

public sealed class ThemeStudioTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test works in its own directory.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("studio-tests").FullName;
    static readonly string Png = "data:image/png;base64," + Convert.ToBase64String([137, 80, 78, 71]);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Serializing the anonymous object to a JsonElement gives Parse the same shape it would get
    /// from JSON text.
    /// </summary>
    static StudioWorkspace Workspace(object value) => StudioWorkspace.Parse(JsonSerializer.SerializeToElement(value));

    static StudioWorkspace Theme(string css = "body{}") => Workspace(new
    {
        name = "Boutique",
        files = new Dictionary<string, string> { ["templates/index.html"] = "<img src=\"assets/logo.png\">", ["styles/theme.css"] = css },
        assets = new Dictionary<string, string> { ["assets/logo.png"] = Png }
    });

    [Fact]
    public void S1_LocalProjectLifecycle()
    {
        var projects = new StudioProjects(Path.Combine(root, "projects"));
        // The slug trims, lowercases, drops accents and turns the apostrophe into a hyphen, while
        // the deployment name is only trimmed.
        var (slug, deployment) = projects.Create("  Ma Boutique d'été ", Theme());
        Assert.Equal(("ma-boutique-d-ete", "Ma Boutique d'été"), (slug, deployment));
        // This name differs only in case and apostrophe character, so it maps to the same base
        // slug and gets the "-2" suffix.
        Assert.Equal("ma-boutique-d-ete-2", projects.Create("Ma boutique d’été", Theme()).slug);

        var (name, opened) = projects.Open(slug);
        Assert.Equal(("Ma Boutique d'été", "body{}", Png), (name, opened.Files["styles/theme.css"], opened.Assets["assets/logo.png"]));
        // Saving unchanged content returns false; different content returns true.
        Assert.False(projects.Save(slug, opened));
        Assert.True(projects.Save(slug, Theme("body{color:red}")));
        Assert.Equal("body{color:red}", projects.Open(slug).workspace.Files["styles/theme.css"]);

        // The version captures the red stylesheet, so the later blue save must not alter it.
        var version = projects.CreateVersion(slug, "Avant soldes", "manual", projects.Open(slug).workspace);
        projects.Save(slug, Theme("body{color:blue}"));
        Assert.Equal(version.Id, Assert.Single(projects.Versions(slug)).Id);
        // Versions lists entries without their workspace; only GetVersion loads the content.
        Assert.Null(projects.Versions(slug)[0].Workspace);
        var restored = projects.GetVersion(slug, version.Id);
        Assert.Equal(("Avant soldes", "body{color:red}"), (restored.Label, restored.Workspace!.Files["styles/theme.css"]));

        // Duplicate copies the latest saved state, here the blue stylesheet.
        var copy = projects.Duplicate(slug, "Copie");
        Assert.Equal("body{color:blue}", projects.Open(copy.slug).workspace.Files["styles/theme.css"]);
        projects.Rename(copy.slug, "Copie renommée");
        Assert.Contains(projects.List(), p => p.Slug == copy.slug && p.DeploymentName == "Copie renommée");
        projects.Delete(copy.slug);
        // After the copy is deleted, the two projects created at the start remain.
        Assert.Equal(2, projects.List().Length);

        // Traversal, uppercase, unknown and empty slugs all throw.
        foreach (var bad in new[] { "../projects", "MA-BOUTIQUE", "inconnu", "" })
            Assert.Throws<InvalidDataException>(() => projects.Open(bad));
        // A version id containing path segments throws, and so does a well-formed but unknown
        // 32-character id.
        Assert.Throws<InvalidDataException>(() => projects.GetVersion(slug, "../../ma-boutique-d-ete-2/workspace"));
        Assert.Throws<InvalidDataException>(() => projects.GetVersion(slug, new string('a', 32)));
        Assert.Throws<InvalidDataException>(() => projects.Delete(".."));
        // The refused Delete("..") leaves the projects directory in place.
        Assert.True(Directory.Exists(Path.Combine(root, "projects")));
    }

    [Fact]
    public void S1_ExportAndImportReadBack()
    {
        var theme = Theme();
        var zip = Path.Combine(root, "theme.zip");
        StudioProjects.Export(zip, theme);
        StudioProjects.Export(zip, theme); // an export over an existing file replaces it
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal([137, 80, 78, 71], new BinaryReader(archive.GetEntry("assets/logo.png")!.Open()).ReadBytes(10));
        var (zipName, fromZip) = StudioProjects.ReadImport(zip);
        // A zip import takes its name from the file name without extension; a JSON import takes it
        // from the workspace, hence "Boutique".
        Assert.Equal("theme", zipName);
        Assert.Equal(theme.Files, fromZip.Files);
        Assert.Equal(theme.Assets, fromZip.Assets);

        var json = Path.Combine(root, "theme.dave-theme.json");
        StudioProjects.Export(json, theme);
        var (jsonName, fromJson) = StudioProjects.ReadImport(json);
        Assert.Equal(("Boutique", theme.Serialize()), (jsonName, fromJson.Serialize()));

        File.WriteAllText(Path.Combine(root, "theme.txt"), "x");
        // A file that is neither zip nor theme JSON is refused.
        Assert.Throws<InvalidDataException>(() => StudioProjects.ReadImport(Path.Combine(root, "theme.txt")));
        using (var archive = ZipFile.Open(Path.Combine(root, "evil.zip"), ZipArchiveMode.Create))
            archive.CreateEntry("../evil.html");
        Assert.Throws<InvalidDataException>(() => StudioProjects.ReadImport(Path.Combine(root, "evil.zip")));
    }

    [Fact]
    public void S1_WorkspaceAndAssetsRefused()
    {
        Assert.Throws<InvalidDataException>(() => StudioWorkspace.Parse(JsonSerializer.SerializeToElement("texte")));
        // Blank names and names of 161 characters are refused.
        Assert.Throws<InvalidDataException>(() => Workspace(new { name = " " }));
        Assert.Throws<InvalidDataException>(() => Workspace(new { name = new string('a', 161) }));
        // Absolute, parent-relative, drive-letter, backslash and empty-segment paths are each
        // refused.
        foreach (var path in new[] { "/etc/passwd", "../x.css", "a/../../x", "C:/x.css", "styles\\x.css", "a//b" })
            Assert.Throws<InvalidDataException>(() => Workspace(new { name = "n", files = new Dictionary<string, string> { [path] = "" } }));
        Assert.Throws<InvalidDataException>(() => Workspace(new { name = "n", assets = new Dictionary<string, string> { ["assets/x.png"] = "data:image/gif;base64,AA==" } }));

        StudioWorkspace.ValidateAsset("assets/logo-2.jpeg", "data:image/jpeg;base64,AAAA");
        StudioWorkspace.ValidateAsset("assets/font.woff2", "data:font/woff2;base64,AAAA");
        // Exactly 1 MiB of decoded data passes; one byte more fails below.
        StudioWorkspace.ValidateAsset("assets/big.png", "data:image/png;base64," + Convert.ToBase64String(new byte[1024 * 1024]));
        // SVG, uppercase names, folders other than assets, traversal, invalid base64 and non-data
        // URIs are each refused.
        foreach (var (path, uri) in new[] {
            ("assets/logo.svg", "data:image/svg+xml;base64,AAAA"), ("assets/Logo.png", Png), ("images/logo.png", Png),
            ("assets/../x.png", Png), ("assets/logo.png", "data:image/png;base64,***"), ("assets/logo.png", "https://a.example/logo.png"),
            ("assets/big.png", "data:image/png;base64," + Convert.ToBase64String(new byte[1024 * 1024 + 1])) })
            Assert.Throws<InvalidDataException>(() => StudioWorkspace.ValidateAsset(path, uri));
    }
}
