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
    readonly Dictionary<string, List<LicenseDevice>> licenseDevices = [];
    readonly Dictionary<string, JsonObject> seats = [];
    readonly List<JsonObject> rootQueue = [];
    readonly Dictionary<int, (JsonNode Project, string Revision)> projects = [];
    readonly List<JsonObject> conversations = [];
    readonly List<JsonObject> files = [];
    readonly List<JsonObject> aiProjects = [];
    readonly HashSet<int> submitted = [];
    readonly JsonObject baseProject = new()
    {
        ["name"] = "Thème de base",
        ["files"] = new JsonObject
        {
            ["templates/index.html"] = "<header><h1>{{ site.name }}</h1></header>\n<main><p>Bienvenue sur notre site.</p></main>",
            ["styles/theme.css"] = "body { margin: 0; font-family: sans-serif; }\nheader { padding: 24px; background: #1d3557; color: #fff; }"
        },
        ["assets"] = new JsonObject()
    };
    bool enrolled;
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
                licenseDevices[license.LicenseId] = [];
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
            case "launcher-api/admin/licenses/deactivate":
                if (!licenseDevices.TryGetValue(S("licenseId"), out var attached) || attached.RemoveAll(d => d.DeviceId == S("deviceId")) == 0)
                    return Error(HttpStatusCode.NotFound, "license_not_active");
                return AdminLicenseList();
            case "launcher-api/admin/licenses":
                return AdminLicenseList();
            case "launcher-api/admin/users/seats":
                var count = body["seats"]?.GetValue<int>() ?? 0;
                var together = body["simultaneous"]?.GetValue<int>();
                if (body["userId"]?.GetValue<long>() != 1) return Error(HttpStatusCode.NotFound, "application_forbidden");
                if (!ApplicationLicenseValidation.Known(S("applicationId")) || count is < 1 or > 10 || together < 1 || together > count * 2)
                    return Error(HttpStatusCode.BadRequest, "seats_invalid");
                seats[S("applicationId")] = new JsonObject { ["applicationId"] = S("applicationId"), ["seats"] = count, ["simultaneous"] = together ?? count * 2 };
                return Users();
            case "launcher-api/admin/users":
                return Users();
            case "launcher-root/status" or "launcher-root/replace" or "launcher-root/approve" or "launcher-root/restore" when !developer:
                return Error(HttpStatusCode.Forbidden, "application_forbidden");
            case "launcher-root/replace":
                rootQueue.Add(new JsonObject { ["id"] = rootQueue.Count + 1, ["state"] = "pending", ["change"] = body.DeepClone() });
                return RootQueue();
            case "launcher-root/approve" or "launcher-root/restore":
                var from = route.EndsWith("approve") ? "pending" : "applied";
                var change = rootQueue.FirstOrDefault(c => c["state"]!.ToString() == from && (body["id"] is null || c["id"]!.ToString() == body["id"]!.ToString()));
                if (change is null) return Error(HttpStatusCode.Conflict, "root_change_missing");
                change["state"] = from == "pending" ? "applied" : "restored";
                return RootQueue();
            case "launcher-root/status":
                return RootQueue();
            default:
                return Error(route.StartsWith("launcher-root/") ? HttpStatusCode.Forbidden : HttpStatusCode.NotFound, "not_available");
        }
    }

    HttpResponseMessage AdminLicenseList() => Json(new AdminLicenses(licenses.Select(l => new AdminLicense(l.LicenseId, 1, null, l.ApplicationId,
        l.DeviceLimit, l.ExpiresAt, null, licenseDevices[l.LicenseId].ToArray())).ToArray()));

    HttpResponseMessage Users() => Json(new { users = new[] { new { id = 1, email = account.Email, displayName = account.DisplayName,
        applications = account.Applications, seats = seats.Values.Select(s => s.DeepClone()).ToArray() } } });

    HttpResponseMessage RootQueue() => Json(new { queue = rootQueue.Select(c => c.DeepClone()).ToArray() });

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
        var files = body["project"]?["files"] as JsonObject;
        switch (action)
        {
            case "save":
                if (body["project"]?.DeepClone() is not JsonObject project)
                    return Json(new { error = "Le projet envoyé est vide." }, HttpStatusCode.BadRequest);
                var id = body["id"]?.GetValue<int>() is int known && projects.ContainsKey(known) ? known : projects.Count + 1;
                var revision = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(project.ToJsonString())));
                projects[id] = (project, revision);
                submitted.Remove(id);
                return Json(new { id, revision });
            case "open":
                return projects.TryGetValue(body["id"]?.GetValue<int>() ?? 0, out var saved)
                    ? Json(new { id = body["id"]!.GetValue<int>(), revision = saved.Revision, project = saved.Project })
                    : Json(new { error = "Ce projet n’existe pas sur le serveur." }, HttpStatusCode.NotFound);
            case "catalog":
                return Json(new { projects = projects.Select(p => new { id = p.Key, name = p.Value.Project["name"]?.ToString(), revision = p.Value.Revision, submitted = submitted.Contains(p.Key) }) });
            case "enroll":
                enrolled = true;
                return Json(new { enrolled, displayName = account.DisplayName });
            case "base":
                return Json(new { project = baseProject.DeepClone() });
            case "check":
                var problems = new List<string>();
                if (files?["templates/index.html"] is null) problems.Add("Le fichier templates/index.html manque.");
                foreach (var (path, text) in files ?? [])
                    if (string.IsNullOrWhiteSpace(text?.ToString())) problems.Add("Le fichier " + path + " est vide.");
                return Json(new { problems });
            case "render":
                if (files?["templates/index.html"]?.ToString() is not { } template)
                    return Json(new { error = "Le projet n’a pas de templates/index.html à rendre." }, HttpStatusCode.BadRequest);
                return Json(new
                {
                    html = template.Replace("{{ site.name }}", WebUtility.HtmlEncode(account.DisplayName)),
                    css = string.Join("\n", files.Where(f => f.Key.EndsWith(".css")).Select(f => f.Value?.ToString()))
                });
            case "submit":
                if (!enrolled) return Json(new { error = "Inscrivez-vous à l’atelier avant de soumettre un thème." }, HttpStatusCode.Forbidden);
                if (body["id"]?.GetValue<int>() is not int chosen || !projects.ContainsKey(chosen))
                    return Json(new { error = "Envoyez d’abord ce projet au serveur, puis soumettez-le." }, HttpStatusCode.NotFound);
                submitted.Add(chosen);
                return Json(new { id = chosen, revision = projects[chosen].Revision, submitted = true });
            default:
                return Json(new { error = "Action de l’atelier inconnue." }, HttpStatusCode.BadRequest);
        }
    }

    HttpResponseMessage Ai(string action, JsonObject body)
    {
        JsonObject? Find(List<JsonObject> items, string key) => items.FirstOrDefault(i => i["id"]!.ToString() == body[key]?.ToString());
        JsonObject Without(JsonObject item, string key) { var copy = item.DeepClone().AsObject(); copy.Remove(key); return copy; }
        HttpResponseMessage Missing(string what) => Json(new { error = what + " introuvable." }, HttpStatusCode.NotFound);
        HttpResponseMessage Refused(string error) => Json(new { error }, HttpStatusCode.BadRequest);
        var conversation = Find(conversations, "conversationId");
        var project = Find(aiProjects, "projectId");
        var file = Find(files, "fileId");
        var text = body["text"]?.ToString() ?? "";
        var name = body["name"]?.ToString()?.Trim() ?? "";
        IEnumerable<JsonObject> Inside(JsonObject p) => conversations.Where(c => c["projectId"]?.ToString() == p["id"]!.ToString());
        object ProjectView(JsonObject p) => new { project = p, conversations = Inside(p).Select(c => Without(c, "messages")) };
        switch (action)
        {
            case "bootstrap":
                return Json(new { displayName = account.DisplayName, conversations = conversations.Count, projects = aiProjects.Count, files = files.Count });
            case "site":
                return Json(new { site = new { url = new Uri(LauncherClient.Origin, "site?owner=" + Uri.EscapeDataString(account.Email)).AbsoluteUri } });
            case "conversations":
                return Json(new { conversations = conversations.Select(c => Without(c, "messages")) });
            case "conversation.create":
                if (body["projectId"] is not null && project is null) return Missing("Projet");
                var created = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["title"] = body["title"]?.ToString() ?? "Nouvelle conversation",
                    ["favourite"] = false, ["archived"] = false, ["projectId"] = project?["id"]?.ToString(), ["pending"] = false, ["messages"] = new JsonArray() };
                conversations.Add(created);
                return Json(new { conversation = created });
            case "projects":
                return Json(new { projects = aiProjects.Select(p => new { project = p, conversations = Inside(p).Count() }) });
            case "project.create":
                if (name.Length == 0) return Refused("Donnez un nom au projet.");
                var started = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = name, ["instructions"] = body["instructions"]?.ToString() ?? "", ["archived"] = false };
                aiProjects.Add(started);
                return Json(ProjectView(started));
            case "files":
                return Json(new { files = files.Select(f => Without(f, "content")) });
            case "file.upload":
                var content = Convert.FromBase64String(body["content"]?.ToString() ?? "");
                var uploaded = new JsonObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = body["name"]?.ToString() ?? "fichier", ["size"] = content.Length,
                    ["conversationId"] = conversation?["id"]?.ToString(), ["content"] = Convert.ToBase64String(content) };
                files.Add(uploaded);
                return Json(new { file = Without(uploaded, "content") });
        }
        if (action.StartsWith("file."))
        {
            if (file is null) return Missing("Fichier");
            if (action == "file.delete")
            {
                files.Remove(file);
                return Json(new { deleted = true });
            }
            var bytes = Convert.FromBase64String(file["content"]!.ToString());
            return Json(new { file = Without(file, "content"), preview = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 4000)) });
        }
        if (action.StartsWith("project."))
        {
            if (project is null) return Missing("Projet");
            switch (action)
            {
                case "project.update":
                    if (body["name"] is not null && name.Length == 0) return Refused("Donnez un nom au projet.");
                    if (name.Length > 0) project["name"] = name;
                    if (body["instructions"] is not null) project["instructions"] = body["instructions"]!.ToString();
                    break;
                case "project.archive":
                    project["archived"] = body["archived"]?.GetValue<bool>() ?? true;
                    break;
                case "project.delete":
                    aiProjects.Remove(project);
                    foreach (var c in Inside(project)) c["projectId"] = null;
                    return Json(new { deleted = true });
            }
            return Json(ProjectView(project));
        }
        if (conversation is null) return Missing("Conversation");
        var messages = conversation["messages"]!.AsArray();
        var index = body["index"]?.GetValue<int>() ?? -1;
        string? Role() => index >= 0 && index < messages.Count ? messages[index]!["role"]!.ToString() : null;
        switch (action)
        {
            case "conversation.rename":
                if (body["title"]?.ToString().Trim() is not { Length: > 0 } title) return Refused("Donnez un titre à la conversation.");
                conversation["title"] = title;
                break;
            case "conversation.favourite":
                conversation["favourite"] = body["favourite"]?.GetValue<bool>() ?? true;
                break;
            case "conversation.archive":
                conversation["archived"] = body["archived"]?.GetValue<bool>() ?? true;
                break;
            case "conversation.move":
                if (body["projectId"] is not null && project is null) return Missing("Projet");
                conversation["projectId"] = project?["id"]?.ToString();
                break;
            case "conversation.delete":
                conversations.Remove(conversation);
                return Json(new { deleted = true });
            case "conversation.export":
                return Json(new
                {
                    fileName = "conversation.md",
                    content = "# " + conversation["title"] + "\n\n" + string.Join("\n\n", messages.Select(m =>
                        "**" + (m!["role"]!.ToString() == "user" ? "Vous" : "AI Studio Pro") + "** : " + m["text"]))
                });
            case "message.send":
                if (text.Length == 0) return Refused("Le message est vide.");
                messages.Add(new JsonObject { ["role"] = "user", ["text"] = text });
                conversation["pending"] = true;
                return Json(new { conversation, done = false });
            case "message.edit":
                if (Role() != "user" || text.Length == 0) return Refused("Seuls vos messages peuvent être modifiés.");
                messages[index]!["text"] = text;
                while (messages.Count > index + 1) messages.RemoveAt(messages.Count - 1);
                conversation["pending"] = true;
                return Json(new { conversation, done = false });
            case "message.regenerate":
                if (Role() != "assistant") return Refused("Seules les réponses peuvent être régénérées.");
                while (messages.Count > index) messages.RemoveAt(messages.Count - 1);
                conversation["pending"] = true;
                return Json(new { conversation, done = false });
            case "message.stop":
                var stopped = conversation["pending"]!.GetValue<bool>();
                conversation["pending"] = false;
                return Json(new { conversation, done = true, stopped });
            case "message.poll":
                if (conversation["pending"]!.GetValue<bool>() && messages.LastOrDefault(m => m!["role"]!.ToString() == "user")?["text"]?.ToString() is { } said)
                    messages.Add(new JsonObject { ["role"] = "assistant", ["text"] =
                        $"Réponse du serveur de remplacement (aucun modèle n’est exécuté ici). Message reçu ({said.Length} caractères) : {said}" });
                conversation["pending"] = false;
                break;
        }
        return Json(new { conversation, done = !conversation["pending"]!.GetValue<bool>() });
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
