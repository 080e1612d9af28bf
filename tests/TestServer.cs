/*
 * A fake HttpMessageHandler for tests: each request's body is read and recorded in Seen, then the
 * request path picks a route function from Routes, and unknown paths get 404. Static helpers build
 * JSON responses with web serializer defaults, random hex strings, in-memory zip packages, and
 * ModuleRelease records whose hash and size come from the package bytes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using RaltaRel.Launcher.Core;

namespace RaltaRel.Tests;

/// <summary>The tests' own HttpMessageHandler: each route answers from a function of the request.</summary>
sealed class TestServer : HttpMessageHandler
{
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    public readonly Dictionary<string, Func<HttpRequestMessage, string, HttpResponseMessage>> Routes = new();
    public readonly List<(HttpRequestMessage Request, string Body)> Seen = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request without content records an empty string, so routes and assertions never see a
        // null body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Seen.Add((request, body));
        // The key is the absolute path with leading slashes removed, so a request to /a/b matches
        // route "a/b" and the query string plays no part.
        return Routes.TryGetValue(request.RequestUri!.AbsolutePath.TrimStart('/'), out var route)
            ? route(request, body)
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Replaces any earlier route under the same key, and the answer ignores the request and its
    /// body.
    /// </summary>
    public void Answer(string route, object value, HttpStatusCode status = HttpStatusCode.OK) =>
        Routes[route] = (_, _) => Json(value, status);

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value, options: Web) };

    /// <summary>
    /// Yields two lowercase hex characters per byte, so Hex(16) gives 32 characters.
    /// </summary>
    public static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    public static byte[] Nupkg(params (string Path, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive leaves the stream open and is disposed before ToArray, so the zip's central
        // directory is written before the bytes are copied.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var (path, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(path).Open()))
                    writer.Write(text);
        return memory.ToArray();
    }

    /// <summary>
    /// Hash and size are computed from the same bytes passed in, so they match whatever package a
    /// route serves.
    /// </summary>
    public static ModuleRelease Release(string version, byte[] package) => new(version,
        "RaltaRel.ControlCenter-" + version + ".nupkg", Convert.ToHexStringLower(SHA256.HashData(package)),
        package.Length, "https://zenvirix.com/launcher-api/telvinia/package?version=" + version);

    public static LauncherAccount Account(string[] applications, ModuleRelease? release = null) =>
        new("Alice Martin", applications, release!);
}
