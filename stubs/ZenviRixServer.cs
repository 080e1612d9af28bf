// Stand-in for the ZenviRix sign-in, store, billing, licence, AI and studio server.
// It is not the real server: an in-process HttpMessageHandler that LauncherClient is
// handed instead of the network. It answers launcher-auth/*, launcher-api/* and
// launcher-root/* from in-memory state, computing each answer from the request.
// As a licence server it always refuses; as a billing server it answers unpaid
// unless a test sets Paid; no AI model runs here.
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RaltaRel.Launcher.Core;

namespace ZenviRix.Stub;

public sealed record StubAccount(
    string Email,
    string Password,
    string DisplayName,
    string[] Applications,
    string? MfaCode = null,
    string? DeveloperPassword = null,
    StoreModule[]? Modules = null,
    bool AiStudio = false);

public sealed class ZenviRixServer : HttpMessageHandler
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly StubAccount account;
    readonly byte[] package;
    readonly Dictionary<string, bool> tokens = new(StringComparer.Ordinal);
    readonly HashSet<string> challenges = new(StringComparer.Ordinal);
    readonly Dictionary<string, string?> starts = new(StringComparer.Ordinal);
    readonly List<ApplicationLicense> licenses = [];
    readonly List<ApplicationDevice> devices = [];
    readonly Dictionary<int, (JsonNode Project, string Revision)> projects = [];
    readonly List<JsonObject> conversations = [];
    readonly List<JsonObject> files = [];
    readonly object gate = new();

    public ZenviRixServer(StubAccount account, IReadOnlyDictionary<string, byte[]> telviniaFiles, string telviniaVersion = "1.0.0")
    {
        this.account = account;
        using (var memory = new MemoryStream())
        {
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var (path, bytes) in telviniaFiles)
                    using (var entry = zip.CreateEntry("lib/net10.0-windows/" + path).Open())
                        entry.Write(bytes);
            package = memory.ToArray();
        }
        Release = new ModuleRelease(telviniaVersion, "RaltaRel.ControlCenter-" + telviniaVersion + ".nupkg",
            Convert.ToHexStringLower(SHA256.HashData(package)), package.Length,
            new Uri(LauncherClient.Origin, "launcher-api/telvinia/package?version=" + Uri.EscapeDataString(telviniaVersion)).AbsoluteUri);
    }

    public ModuleRelease Release { get; }

    /// <summary>Billing answers unpaid until a test's own call sets this.</summary>
    public bool Paid { get; set; }

    /// <summary>Stands for the user who approves, in the browser, the start address the launcher opened.</summary>
    public void Approve(Uri start)
    {
        var query = Query(start.Query);
        lock (gate) starts[query["state"]] = query.GetValueOrDefault("code_challenge");
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var text = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        lock (gate) return Answer(request, text);
    }

    HttpResponseMessage Answer(HttpRequestMessage request, string text)
    {
        var uri = request.RequestUri!;
        var route = uri.AbsolutePath.TrimStart('/');
        var body = text.StartsWith('{') ? JsonNode.Parse(text)!.AsObject() : new JsonObject();
        string S(string name) => body[name]?.ToString() ?? "";
        switch (route)
        {
            case "launcher-api/account/login":
                if (S("email") != account.Email || S("password") != account.Password) return Error(HttpStatusCode.Unauthorized, "login_refused");
                if (account.MfaCode is null) return Json(new AccountLoginResult(false, null, Issue(false), 0));
                var challenge = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                challenges.Add(challenge);
                return Json(new AccountLoginResult(true, challenge, null, 0));
            case "launcher-api/account/mfa":
                if (!challenges.Contains(S("challenge"))) return Error(HttpStatusCode.Unauthorized, "mfa_expired");
                if (S("code") != account.MfaCode) return Error(HttpStatusCode.Unauthorized, "mfa_invalid");
                challenges.Remove(S("challenge"));
                return Json(new AccountLoginResult(false, null, Issue(false), 0));
            case "launcher-auth/poll":
                var form = Query(text);
                if (!starts.TryGetValue(form.GetValueOrDefault("state", ""), out var expected)) return new HttpResponseMessage(HttpStatusCode.Accepted);
                starts.Remove(form["state"]);
                var verifier = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form.GetValueOrDefault("code_verifier", ""))))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return verifier == expected ? Json(new { access_token = Issue(false) }) : Error(HttpStatusCode.BadRequest, "login_refused");
            case "launcher-api/developer/login":
                return uri.Host == LauncherClient.DeveloperOrigin.Host && account.DeveloperPassword is not null && S("password") == account.DeveloperPassword
                    ? Json(new ModuleAuthorization(Issue(true))) : Error(HttpStatusCode.Forbidden, "login_refused");
        }
        var token = request.Headers.Authorization?.Parameter;
        if (token is null || !tokens.TryGetValue(token, out var developer)) return Error(HttpStatusCode.Unauthorized, "session_required");
        var application = S("application");
        switch (route)
        {
            case "launcher-auth/revoke":
                tokens.Remove(token);
                return Json(new { });
            case "launcher-api/session/remember":
                return Json(new { expiresAt = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds() });
            case "launcher-api/heartbeat":
                return Json(Catalog(developer && uri.Host == LauncherClient.DeveloperOrigin.Host));
            case "launcher-api/telvinia/package":
                return Query(uri.Query).GetValueOrDefault("version") != Release.Version || !account.Applications.Contains("telvinia")
                    ? Error(HttpStatusCode.NotFound, "package_not_found")
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) };
            case "launcher-api/telvinia/launch" or "launcher-api/studio/open" or "launcher-api/applications/activate"
                or "launcher-api/applications/verify" or "launcher-api/applications/license":
                return Error(HttpStatusCode.Forbidden, "application_license_required");
            case "launcher-api/modules/open" or "launcher-api/modules/verify":
                return Error(HttpStatusCode.Forbidden, "license_not_active");
            case "launcher-api/applications/quote":
                var offer = Offers().FirstOrDefault(o => o.ApplicationId == application);
                if (offer is null) return Error(HttpStatusCode.NotFound, "application_forbidden");
                var names = account.DisplayName.Split(' ', 2);
                return Json(new ApplicationQuote(offer.ApplicationId, offer.Name, offer.Description, offer.PriceCents, offer.Currency,
                    offer.DeviceLimit, account.DisplayName, account.Email, names[0], names.Length > 1 ? names[1] : ""));
            case "launcher-api/applications/checkout":
                if (Offers().FirstOrDefault(o => o.ApplicationId == application) is not { } ordered) return Error(HttpStatusCode.NotFound, "application_forbidden");
                if (body["termsAccepted"]?.GetValue<bool>() != true) return Error(HttpStatusCode.BadRequest, "legal_terms_required");
                if (!Paid) return Error(HttpStatusCode.PaymentRequired, "billing_required");
                var license = new ApplicationLicense(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), application,
                    ordered.Name, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), null, "active", 2, 0, true);
                licenses.Add(license);
                return Json(new ApplicationOrder(license, 0, "EUR"));
            case "launcher-api/applications/deactivate":
                devices.RemoveAll(d => d.DeviceId == S("device"));
                return Json(new { });
            case "launcher-api/modules/devices":
                return Json(new LicenseDevices(devices.Select(d => new LicenseDevice(d.DeviceId, d.ActivatedAt, d.LastSeen)).ToArray()));
            case "launcher-api/modules/deactivate":
                devices.RemoveAll(d => d.DeviceId == S("deviceId"));
                return Json(new { });
            case "launcher-api/modules/checkout":
                return Module(S("siteId"), S("moduleId")) is null ? Error(HttpStatusCode.NotFound, "module_forbidden")
                    : Json(new { url = "https://checkout.stripe.com/c/cs_stub_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)) });
            case "launcher-api/modules/checkout/status":
                return Module(S("siteId"), S("moduleId")) is null ? Error(HttpStatusCode.NotFound, "module_forbidden") : Json(new { paid = Paid });
            case "launcher-api/studio":
                return Studio(S("action"), body);
            case "launcher-api/ai":
                return Ai(S("action"), body);
            case "launcher-api/admin/licenses" or "launcher-api/admin/licenses/deactivate" or "launcher-api/admin/users" or "launcher-api/admin/users/seats"
                when !developer:
                return Error(HttpStatusCode.Forbidden, "application_forbidden");
            case "launcher-api/admin/licenses" or "launcher-api/admin/licenses/deactivate":
                return Json(new AdminLicenses(licenses.Select(l => new AdminLicense(l.LicenseId, 1, null, l.ApplicationId, l.DeviceLimit,
                    l.ExpiresAt, null, [])).ToArray()));
            case "launcher-api/admin/users":
                return Json(new { users = new[] { new { id = 1, email = account.Email, displayName = account.DisplayName, applications = account.Applications } } });
            case "launcher-root/status":
                return developer ? Json(new { queue = Array.Empty<object>() }) : Error(HttpStatusCode.Forbidden, "application_forbidden");
            default:
                return Error(route.StartsWith("launcher-root/") ? HttpStatusCode.Forbidden : HttpStatusCode.NotFound, "not_available");
        }
    }

    string Issue(bool developer)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        tokens[token] = developer;
        return token;
    }

    ApplicationOffer[] Offers() => account.Applications
        .Where(a => ApplicationLicenseValidation.Known(a) && licenses.All(l => l.ApplicationId != a))
        .Select(a => a == "telvinia"
            ? new ApplicationOffer(a, "TELVINIA", "Le Control Center de vos serveurs.", 0, "EUR", 2)
            : new ApplicationOffer(a, "DAVE Theme Studio", "L’atelier de thèmes de vos sites.", 0, "EUR", 2))
        .ToArray();

    StoreModule? Module(string site, string module) =>
        account.Modules?.FirstOrDefault(m => m.SiteId == site && m.ModuleId == module);

    LauncherAccount Catalog(bool developer) => new(account.DisplayName, account.Applications,
        account.Applications.Contains("telvinia") ? Release : null!, account.Modules ?? [], true, developer,
        ApplicationCatalog: Offers(), ApplicationLicenses: licenses.ToArray(), AiStudio: account.AiStudio);

    HttpResponseMessage Studio(string action, JsonObject body)
    {
        switch (action)
        {
            case "save":
                if (body["project"]?.DeepClone() is not JsonObject project)
                    return Json(new { error = "Le projet envoyé est vide." }, HttpStatusCode.BadRequest);
                var id = body["id"]?.GetValue<int>() is int known && projects.ContainsKey(known) ? known : projects.Count + 1;
                var revision = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(project.ToJsonString())));
                projects[id] = (project, revision);
                return Json(new { id, revision });
            case "open":
                return projects.TryGetValue(body["id"]?.GetValue<int>() ?? 0, out var saved)
                    ? Json(new { id = body["id"]!.GetValue<int>(), revision = saved.Revision, project = saved.Project })
                    : Json(new { error = "Ce projet n’existe pas sur le serveur." }, HttpStatusCode.NotFound);
            case "catalog":
                return Json(new { projects = projects.Select(p => new { id = p.Key, name = p.Value.Project["name"]?.ToString(), revision = p.Value.Revision }) });
            default:
                return Json(new { error = "Cette action de l’atelier n’est pas disponible sur le serveur de remplacement." }, HttpStatusCode.BadRequest);
        }
    }

    HttpResponseMessage Ai(string action, JsonObject body)
    {
        JsonObject? Conversation() => conversations.FirstOrDefault(c => c["id"]!.ToString() == body["conversationId"]?.ToString());
        switch (action)
        {
            case "bootstrap":
                return Json(new { displayName = account.DisplayName, conversations = conversations.Count });
            case "conversations":
                return Json(new { conversations = conversations.Select(c => new { id = c["id"]!.ToString(), title = c["title"]!.ToString() }) });
            case "conversation.create":
                var created = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["title"] = body["title"]?.ToString() ?? "Nouvelle conversation", ["messages"] = new JsonArray() };
                conversations.Add(created);
                return Json(new { conversation = created });
            case "conversation.get" or "message.poll":
                return Conversation() is { } found ? Json(new { conversation = found, done = true }) : NotFound();
            case "message.send":
                if (Conversation() is not { } target) return NotFound();
                var said = body["text"]?.ToString() ?? "";
                var messages = target["messages"]!.AsArray();
                messages.Add(new JsonObject { ["role"] = "user", ["text"] = said });
                messages.Add(new JsonObject { ["role"] = "assistant", ["text"] =
                    $"Réponse du serveur de remplacement (aucun modèle n’est exécuté ici). Message reçu ({said.Length} caractères) : {said}" });
                return Json(new { conversation = target, done = false });
            case "file.upload":
                var content = Convert.FromBase64String(body["content"]?.ToString() ?? "");
                var file = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = body["name"]?.ToString() ?? "fichier", ["size"] = content.Length };
                files.Add(file);
                return Json(new { file });
            case "files":
                return Json(new { files });
            default:
                return Json(new { error = "Cette action n’est pas disponible sur le serveur de remplacement." }, HttpStatusCode.BadRequest);
        }
        HttpResponseMessage NotFound() => Json(new { error = "Conversation introuvable." }, HttpStatusCode.NotFound);
    }

    static Dictionary<string, string> Query(string query) => query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");

    static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value, value.GetType(), options: Web) };

    static HttpResponseMessage Error(HttpStatusCode status, string code)
    {
        var reference = "WELVAVEL-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
        var response = Json(new { code, reference }, status);
        response.Headers.Add("X-Welvavel-Error-Reference", reference);
        return response;
    }
}
