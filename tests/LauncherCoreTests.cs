/*
 * Exercises LauncherClient and the launcher's local helpers against TestServer, an in-process
 * handler. TestServer's Routes map a path to a function of the request and its body text, and it
 * records exchanges in Seen. The constructor wires a fresh client to the server and serves a
 * default heartbeat account. Each test then replaces the routes it needs, calls the client, and
 * asserts either the parsed result or the exception the client must raise when an answer breaks
 * its rules. Local files go under a per-test temporary directory that Dispose deletes. The last
 * tests cover failure messages, the developer console gate and window bounds, none of which touch
 * the server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RaltaRel.Launcher.Core;
using static RaltaRel.Tests.TestServer;

namespace RaltaRel.Tests;

public sealed class LauncherCoreTests : IDisposable
{
    readonly TestServer server = new();
    readonly LauncherClient client;
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory, and
    /// Dispose removes it recursively.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("raltarel-tests").FullName;
    static readonly CancellationToken None = CancellationToken.None;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// A 64-character id; L4 and L7 show that a differently shaped id such as "pc" is refused.
    /// </summary>
    static readonly string Device = new('d', 64);
    static readonly StoreModule Module = new("site-1", "Ma boutique", "shop_pro", "Pro", "Module", "Gratuit", true, true, 1, 2);

    /// <summary>
    /// RestoreAsync, SignInAsync and SignInDeveloperAsync are checked to return the heartbeat's
    /// account, so a default answer has to exist before any test signs in; it lists only
    /// theme-studio.
    /// </summary>
    public LauncherCoreTests()
    {
        client = new LauncherClient(server);
        server.Answer("launcher-api/heartbeat", Account(["theme-studio"]));
    }

    public void Dispose()
    {
        client.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Takes the bearer token of the latest recorded request to the route, or null when that
    /// request carried no Authorization header. Last throws if the route was never called, which
    /// fails the test.
    /// </summary>
    string? BearerOf(string route) => server.Seen.Last(s => s.Request.RequestUri!.AbsolutePath == "/" + route)
        .Request.Headers.Authorization?.Parameter;

    [Fact]
    public async Task L1_PasswordMfaRememberAndSignOut()
    {
        var token = Hex(32);
        var challenge = Hex(32);
        // Every login call must carry X-Welvavel-Launcher: 1. A body with the password "right"
        // succeeds, and an e-mail containing mfa@ gets a challenge instead of a token.
        server.Routes["launcher-api/account/login"] = (request, body) =>
        {
            Assert.Equal("1", request.Headers.GetValues("X-Welvavel-Launcher").Single());
            return body.Contains("\"password\":\"right\"")
                ? Json(new { mfaRequired = body.Contains("mfa@"), challenge = body.Contains("mfa@") ? challenge : null, accessToken = body.Contains("mfa@") ? null : token })
                : Json(new { code = "login_refused", reference = "WELVAVEL-0123456789AB" }, HttpStatusCode.Unauthorized);
        };
        // Only the issued challenge together with code 123456 yields the token; anything else is a
        // 400 with mfa_invalid.
        server.Routes["launcher-api/account/mfa"] = (_, body) => body.Contains(challenge) && body.Contains("\"123456\"")
            ? Json(new { mfaRequired = false, accessToken = token })
            : Json(new { code = "mfa_invalid" }, HttpStatusCode.BadRequest);
        server.Answer("launcher-api/session/remember", new { expiresAt = Now + 30 * 86400 });
        server.Answer("launcher-auth/revoke", new { });

        var direct = await client.SignInPasswordAsync("alice@example.com", "right", None);
        Assert.False(direct.MfaRequired);
        Assert.Equal("Alice Martin", (await client.HeartbeatAsync(None)).DisplayName);
        Assert.Equal(token, BearerOf("launcher-api/heartbeat"));

        var mfa = await client.SignInPasswordAsync("mfa@example.com", "right", None);
        Assert.True(mfa.MfaRequired);
        Assert.Null(mfa.AccessToken);
        // The client turns mfa_invalid into this French message rather than surfacing the raw
        // code.
        var wrongCode = await Assert.ThrowsAsync<InvalidDataException>(() => client.SignInMfaAsync(challenge, "000000", None));
        Assert.Equal("Ce code ne fonctionne pas. Réessayez ou utilisez un code de secours.", wrongCode.Message);
        await client.SignInMfaAsync(challenge, "123456", None);

        var saved = await client.RememberAsync(None);
        Assert.True(saved.Valid);
        // Revoke must go out with the old token, and the heartbeat that follows must go out with
        // no bearer at all, so signing out drops the token locally.
        await client.SignOutAsync(None);
        Assert.Equal(token, BearerOf("launcher-auth/revoke"));
        await client.HeartbeatAsync(None);
        Assert.Null(BearerOf("launcher-api/heartbeat"));
        // Restoring the remembered session puts the same token back on later requests.
        await client.RestoreAsync(saved, None);
        Assert.Equal(token, BearerOf("launcher-api/heartbeat"));

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => client.SignInPasswordAsync("alice@example.com", "wrong", None));
        // Describe joins the client's text for login_refused with the reference the server sent.
        Assert.Equal("E-mail ou mot de passe incorrect. Référence : WELVAVEL-0123456789AB", PublicFailure.Describe(refused, "login", root));
        // The route would accept this body because the password is right, so the throw has to come
        // from the client's own check of the address "a".
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SignInPasswordAsync("a", "right", None));
        // A remembered session whose expiry is one second in the past must be refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.RestoreAsync(saved with { ExpiresAt = Now - 1 }, None));
    }

    [Fact]
    public async Task L1_RememberedSessionIsRestoredFromItsFile()
    {
        var token = Hex(32);
        server.Answer("launcher-api/account/login", new { mfaRequired = false, accessToken = token });
        server.Answer("launcher-api/session/remember", new { expiresAt = Now + 30 * 86400 });
        var store = new AccountSessionStore(Path.Combine(root, "RaltaRel", "session.json"));
        await client.SignInPasswordAsync("alice@example.com", "right", None);
        store.Save(await client.RememberAsync(None));

        // A second client on the same server restores from the file alone, showing that the saved
        // session carries everything needed to resume.
        using var next = new LauncherClient(server);
        Assert.Equal("Alice Martin", (await next.RestoreAsync(store.Load()!, None)).DisplayName);
        Assert.Equal(token, BearerOf("launcher-api/heartbeat"));
        // Rewriting the file with a past expiry makes restore fail, and after Clear, Load returns
        // null.
        store.Save(store.Load()! with { ExpiresAt = Now - 1 });
        await Assert.ThrowsAsync<InvalidDataException>(() => next.RestoreAsync(store.Load()!, None));
        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task L1_BrowserSignInChecksTheVerifier()
    {
        var token = Hex(32);
        Uri? opened = null;
        // Recomputes the challenge from the posted verifier as PKCE S256 does (base64url of
        // SHA-256, no padding) and answers only when both it and the state match the start address
        // the client opened.
        server.Routes["launcher-auth/poll"] = (_, body) =>
        {
            var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
            var query = opened!.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"])))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return form["state"] == query["state"] && challenge == query["code_challenge"]
                ? Json(new { access_token = token }) : new HttpResponseMessage(HttpStatusCode.BadRequest);
        };
        string? progress = null;
        // The first callback receives the address to open in the browser and the second receives
        // progress text, captured for the checks below.
        var account = await client.SignInAsync(uri => opened = uri, text => progress = text, None);
        Assert.Equal("https://zenvirix.com/launcher-auth/start", opened!.GetLeftPart(UriPartial.Path));
        Assert.StartsWith("Comparez le code ", progress);
        Assert.Equal("Alice Martin", account.DisplayName);
        Assert.Equal(token, BearerOf("launcher-api/heartbeat"));
    }

    [Fact]
    public async Task L1_DeveloperSignInNeedsTheServersConfirmation()
    {
        // Answers only on the developer-preview.example host with the password dev-pass, so the
        // client must send developer sign-in to that host.
        server.Routes["launcher-api/developer/login"] = (request, body) => request.RequestUri!.Host == "developer-preview.example" && body.Contains("\"dev-pass\"")
            ? Json(new { accessToken = Hex(32) }) : new HttpResponseMessage(HttpStatusCode.Forbidden);
        server.Answer("launcher-auth/revoke", new { });
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SignInDeveloperAsync("wrong", None));
        // The password is accepted, but the default heartbeat lacks IsDeveloper, so the client
        // must refuse and leave DeveloperSession false.
        var notDeveloper = await Assert.ThrowsAsync<InvalidDataException>(() => client.SignInDeveloperAsync("dev-pass", None));
        Assert.Equal("Le serveur n’a pas confirmé le compte développeur.", notDeveloper.Message);
        Assert.False(client.DeveloperSession);

        server.Answer("launcher-api/heartbeat", Account(["theme-studio"]) with { IsDeveloper = true });
        Assert.True((await client.SignInDeveloperAsync("dev-pass", None)).CanAdminister);
        Assert.True(client.DeveloperSession);
        // A developer session must not be remembered; the client raises InvalidOperationException
        // rather than a server error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.RememberAsync(None));
    }

    [Fact]
    public async Task L1_HeartbeatRefusesAnInvalidCatalog()
    {
        // Both addresses are on zenvirix.com, so this site passes the catalog checks.
        var site = new SiteSummary("s1", "Site", "example.com", "https://zenvirix.com/site", "https://zenvirix.com/app-editor", true);
        server.Answer("launcher-api/heartbeat", Account(["theme-studio"]) with { Sites = [site] });
        Assert.Single((await client.HeartbeatAsync(None)).Sites!);

        async Task Refused(LauncherAccount account, string message)
        {
            server.Answer("launcher-api/heartbeat", account);
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => client.HeartbeatAsync(None))).Message);
        }
        await Refused(Account(["theme-studio"]) with { Sites = [site with { OpenUrl = "https://evil.example/site" }] }, "Adresse de site non autorisée.");
        // telvinia listed without the release argument must be refused as an invalid catalog.
        await Refused(Account(["telvinia"]), "Catalogue de compte invalide.");
        await Refused(Account(["theme-studio"]) with { Modules = [Module, Module] }, "Catalogue dupliqué.");
        await Refused(Account(["theme-studio"]) with { LatestVersion = "latest" }, "Version publiée invalide.");
        // The theme belongs to site s1, but its address names site s2.
        await Refused(Account(["theme-studio"]) with { EditableThemes = [new("s1", "t1", "Thème", "Site", "https://zenvirix.com/app-editor?site=s2&theme=t1")] }, "Adresse de thème invalide.");
        // The download address is on another host, so it is refused even though the path and
        // version match.
        await Refused(Account(["telvinia"], Release("1.0.0", [1]) with { DownloadUrl = "https://evil.example/launcher-api/telvinia/package?version=1.0.0" }), "Adresse de distribution refusée.");

        // A plain 401 from the heartbeat surfaces as HttpRequestException, which PublicFailure
        // classifies as kind session.
        server.Routes["launcher-api/heartbeat"] = (_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized);
        var expired = await Assert.ThrowsAsync<HttpRequestException>(() => client.HeartbeatAsync(None));
        Assert.Equal("session", PublicFailure.Parts(expired, "heartbeat", root).Kind);
    }

    [Fact]
    public async Task L2_TelviniaModuleInstallAuthorizeAndUninstall()
    {
        var package = Nupkg(("lib/net10.0/TELVINIA.exe", "exe"), ("lib/net10.0/data/a.txt", "a"), ("TELVINIA.nuspec", "<package/>"));
        var release = Release("1.2.0", package);
        server.Routes["launcher-api/telvinia/package"] = (request, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) };
        var launch = Hex(32);
        // Grants a launch token only when the body names 1.2.0; any other version gets 403
        // application_license_required.
        server.Routes["launcher-api/telvinia/launch"] = (_, body) => body.Contains("1.2.0") ? Json(new { accessToken = launch }) : Json(new { code = "application_license_required" }, HttpStatusCode.Forbidden);
        var installer = new ModuleInstaller(Path.Combine(root, "telvinia"), new HttpClient(server));
        var progress = new List<TransferProgress>();

        // The download goes through client.DownloadTelviniaPackageAsync, so the package request
        // uses the signed-in client rather than the installer's own HttpClient.
        await installer.InstallAsync(release, progress.Add, None, client.DownloadTelviniaPackageAsync);

        Assert.Equal("1.2.0", installer.InstalledVersion);
        // Files are extracted from lib/net10.0 with their subfolders kept, so data/a.txt ends up
        // beside the executable.
        Assert.Equal("exe", File.ReadAllText(installer.Executable("1.2.0")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(Path.GetDirectoryName(installer.Executable("1.2.0"))!, "data", "a.txt")));
        // The last progress report must equal the full package size.
        Assert.Equal(package.Length, progress[^1].Received);
        Assert.Equal(launch, await client.AuthorizeTelviniaAsync("1.2.0", None));
        // For 1.1.0 the route answers 403, and the client keeps that status on the
        // HttpRequestException.
        var forbidden = await Assert.ThrowsAsync<HttpRequestException>(() => client.AuthorizeTelviniaAsync("1.1.0", None));
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.StatusCode);
        await Assert.ThrowsAsync<IOException>(() => installer.InstallAsync(release, _ => { }, None));

        installer.Uninstall();
        Assert.Null(installer.InstalledVersion);
        // Uninstall removes the versions folder, and Executable rejects a version string that
        // climbs with ../.
        Assert.False(Directory.Exists(Path.Combine(installer.Root, "versions")));
        Assert.Throws<InvalidDataException>(() => installer.Executable("../x"));
    }

    [Fact]
    public async Task L2_InstallRefusesWrongPackages()
    {
        var installer = new ModuleInstaller(Path.Combine(root, "telvinia"), new HttpClient(server));
        // Serves the given bytes, expects the install to fail, and checks that no version is
        // recorded and no stage-* folder is left behind, so a failed install clears its staging.
        async Task<string> Refused(byte[] served, ModuleRelease release)
        {
            server.Routes["launcher-api/telvinia/package"] = (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) };
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(release, _ => { }, None));
            Assert.Null(installer.InstalledVersion);
            Assert.Empty(Directory.EnumerateDirectories(installer.Root, "stage-*"));
            return error.Message;
        }
        var good = Nupkg(("lib/net10.0/TELVINIA.exe", "exe"));
        var other = Nupkg(("lib/net10.0/TELVINIA.exe", "EXE"));
        // The served package differs from the one the release's hash was taken from.
        Assert.Equal("L’intégrité du paquet ne peut pas être confirmée.", await Refused(other, Release("1.0.0", good)));
        // The hash matches, but the declared size is one byte larger than what is served.
        Assert.Equal("Taille de téléchargement incorrecte.", await Refused(good, Release("1.0.0", good) with { Size = good.Length + 1 }));
        // An entry that climbs out with ../../ must be refused, and the check below confirms
        // nothing was written outside the install root.
        var climbing = Nupkg(("lib/net10.0/TELVINIA.exe", "exe"), ("lib/net10.0/../../evil.txt", "x"));
        Assert.Equal("Chemin de paquet refusé.", await Refused(climbing, Release("1.0.0", climbing)));
        Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
        var empty = Nupkg(("lib/net10.0/other.exe", "x"));
        Assert.Equal("Exécutable TELVINIA absent du paquet.", await Refused(empty, Release("1.0.0", empty)));
        // The release names a file other than the one the client expects, so it is refused before
        // its content matters.
        Assert.Equal("Catalogue d’installation invalide.", await Refused(good, Release("1.0.0", good) with { FileName = "x.nupkg" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadTelviniaPackageAsync("https://evil.example/launcher-api/telvinia/package", None));
    }

    [Fact]
    public async Task L3_ThemeStudioFiles()
    {
        var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "ThemeStudioFrontend", "preview"));
        File.WriteAllText(Path.Combine(source, "ThemeStudioFrontend", "index.html"), "<html>");
        File.WriteAllText(Path.Combine(source, "ThemeStudioFrontend", "preview", "index.html"), "<html>");
        File.WriteAllText(Path.Combine(source, "RaltaRel.ThemeStudio.dll"), "dll");
        var local = new LocalApplications(Path.Combine(root, "apps"));

        // After installing 1.0.0 and then 1.1.0, only one directory remains under Root, and the
        // nested preview folder is copied.
        await local.InstallStudioAsync(source, "1.0.0", None);
        Assert.Equal("1.0.0", local.StudioVersion);
        await local.InstallStudioAsync(source, "1.1.0", None);
        Assert.Equal("1.1.0", local.StudioVersion);
        Assert.True(File.Exists(Path.Combine(local.StudioDirectory, "ThemeStudioFrontend", "preview", "index.html")));
        Assert.Single(Directory.EnumerateDirectories(local.Root));

        // "latest" is not accepted as a version, and a source missing the frontend index.html is
        // refused, leaving 1.1.0 installed.
        await Assert.ThrowsAsync<InvalidDataException>(() => local.InstallStudioAsync(source, "latest", None));
        File.Delete(Path.Combine(source, "ThemeStudioFrontend", "index.html"));
        await Assert.ThrowsAsync<InvalidDataException>(() => local.InstallStudioAsync(source, "1.2.0", None));
        Assert.Equal("1.1.0", local.StudioVersion);

        local.UninstallStudio();
        Assert.Null(local.StudioVersion);
        // The removal flag for TELVINIA is stored apart from the studio and flips only through
        // MarkTelviniaRemoved.
        Assert.False(local.TelviniaRemoved);
        local.MarkTelviniaRemoved();
        Assert.True(local.TelviniaRemoved);
    }

    static ApplicationLicense License(string status = "active") =>
        new(Hex(32), "telvinia", "TELVINIA", Now, null, status, 2, 1, true);

    [Fact]
    public async Task L4_ApplicationLicences()
    {
        var quote = new ApplicationQuote("telvinia", "TELVINIA", "Console", 0, "EUR", 2, "Alice Martin", "alice@example.com", "Alice", "Martin");
        server.Answer("launcher-api/applications/quote", quote);
        // Accepts checkout only when the terms are accepted and the billing city is Lyon;
        // otherwise it answers 400 billing_required, which L4 expects as the billing-details
        // message.
        server.Routes["launcher-api/applications/checkout"] = (_, body) => body.Contains("\"termsAccepted\":true") && body.Contains("\"city\":\"Lyon\"")
            ? Json(new ApplicationOrder(License(), 0, "EUR")) : Json(new { code = "billing_required" }, HttpStatusCode.BadRequest);
        server.Answer("launcher-api/applications/activate", new ApplicationLease("telvinia", Now + 60));
        server.Answer("launcher-api/applications/verify", new ApplicationLease("telvinia", Now + 60));
        server.Answer("launcher-api/applications/license", new ApplicationLicenseDetails(License(), Hex(64), [new(Device, "PC", Now, Now)]));
        server.Answer("launcher-api/applications/deactivate", new { });

        Assert.Equal("Alice", (await client.QuoteApplicationAsync("telvinia", None)).FirstName);
        var billing = new BillingDetails("Alice", "Martin", "1 rue de la Paix", "69001", "Lyon", "FR");
        Assert.Equal("active", (await client.AcquireApplicationAsync("telvinia", billing, true, None)).License.Status);
        await client.ActivateApplicationAsync("telvinia", Device, "PC", None);
        await client.VerifyApplicationAsync("telvinia", Device, None);
        // Verification must send the device id in the X-Welvavel-Application-Device header.
        Assert.Equal(Device, server.Seen[^1].Request.Headers.GetValues("X-Welvavel-Application-Device").Single());
        Assert.Single((await client.ApplicationLicenseAsync("telvinia", None)).Devices);
        await client.DeactivateApplicationAsync("telvinia", Device, None);

        // The route returns a telvinia quote whatever is asked, so refusing "other" means the
        // client checks that the answer matches the requested application.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.QuoteApplicationAsync("other", None));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.AcquireApplicationAsync("telvinia", billing, false, None));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ActivateApplicationAsync("telvinia", "pc", "PC", None));
        var unpaid = await Assert.ThrowsAsync<InvalidDataException>(() => client.AcquireApplicationAsync("telvinia", billing with { City = "Paris" }, true, None));
        Assert.Equal("Complétez vos coordonnées de facturation.", unpaid.Message);
        // A quote of 100 cents must be refused; the shown cases accept only a price of zero.
        server.Answer("launcher-api/applications/quote", quote with { PriceCents = 100 });
        await Assert.ThrowsAsync<InvalidDataException>(() => client.QuoteApplicationAsync("telvinia", None));
        // A lease of 60 seconds passes but one of 600 seconds is refused, so the client bounds how
        // far ahead a lease may run.
        server.Answer("launcher-api/applications/verify", new ApplicationLease("telvinia", Now + 600));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.VerifyApplicationAsync("telvinia", Device, None));
        server.Answer("launcher-api/applications/verify", new { code = "application_license_required" }, HttpStatusCode.Forbidden);
        var required = await Assert.ThrowsAsync<InvalidDataException>(() => client.VerifyApplicationAsync("telvinia", Device, None));
        Assert.Equal("Obtenez la licence gratuite de cette application avant de l’installer ou de l’ouvrir.", required.Message);
        // Licence details in the pending state are refused even though the request itself
        // succeeds.
        server.Answer("launcher-api/applications/license", new ApplicationLicenseDetails(License("pending"), Hex(64), []));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.ApplicationLicenseAsync("telvinia", None));
    }

    [Fact]
    public async Task L5_StoreModules()
    {
        var key = Hex(64);
        // The open address names site-1, matching Module, and the lease is valid for 60 seconds.
        var open = new StoreOpen("https://modules.example/app-shop?site=site-1", new LicenseLease(key, Now + 60, 2, 1));
        server.Answer("launcher-api/modules/open", open);
        server.Answer("launcher-api/modules/verify", open);
        server.Answer("launcher-api/modules/devices", new LicenseDevices([new(Device, 1, 2)]));
        server.Answer("launcher-api/modules/deactivate", new { });
        server.Answer("launcher-api/modules/checkout", new { url = "https://checkout.stripe.com/c/pay_1" });
        server.Answer("launcher-api/modules/checkout/status", new { paid = true });

        Assert.Equal(open.Url, (await client.OpenStoreAsync(Module, Device, None)).Url);
        Assert.Equal(key, (await client.VerifyStoreAsync(Module, Device, key, None)).License.LicenseKey);
        Assert.Single(await client.DevicesAsync(Module, None));
        await client.DeactivateAsync(Module, Device, None);
        Assert.Equal("checkout.stripe.com", (await client.CheckoutAsync(Module, None)).Host);
        Assert.True(await client.ConfirmCheckoutAsync(Module, None));

        // The server returns key, so verifying with a different key must fail.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.VerifyStoreAsync(Module, Device, Hex(64), None));
        // A module id with a space and capitals is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.OpenStoreAsync(Module with { ModuleId = "Bad Id" }, Device, None));
        // The same address pointing at another site, or a lease already expired, must be refused.
        server.Answer("launcher-api/modules/open", open with { Url = "https://modules.example/app-shop?site=other" });
        await Assert.ThrowsAsync<InvalidDataException>(() => client.OpenStoreAsync(Module, Device, None));
        server.Answer("launcher-api/modules/open", open with { License = open.License with { ValidUntil = Now - 1 } });
        await Assert.ThrowsAsync<InvalidDataException>(() => client.OpenStoreAsync(Module, Device, None));
        // Checkout must point at checkout.stripe.com; another host is refused.
        server.Answer("launcher-api/modules/checkout", new { url = "https://pay.example/c/pay_1" });
        await Assert.ThrowsAsync<InvalidDataException>(() => client.CheckoutAsync(Module, None));
        // Devices (1, 2) pass but (5, 2) fail, so the client rejects a device whose first number
        // exceeds its second.
        server.Answer("launcher-api/modules/devices", new LicenseDevices([new(Device, 5, 2)]));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.DevicesAsync(Module, None));
        server.Answer("launcher-api/modules/open", new { code = "license_not_active" }, HttpStatusCode.Forbidden);
        Assert.Equal("Ce module n’est plus actif. Vérifiez son achat ou son abonnement sur ZenviRix.",
            (await Assert.ThrowsAsync<InvalidDataException>(() => client.OpenStoreAsync(Module, Device, None))).Message);
    }

    /// <summary>
    /// Serialises an anonymous object into the JsonElement request body that the studio, AI and
    /// root calls take.
    /// </summary>
    static JsonElement Body(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task L6_StudioAndAiRequests()
    {
        server.Answer("launcher-api/studio/open", new StudioAccess(true, Now + 60));
        // save answers revision r1; every other action gets 404 with an error text, which the
        // client must pass on as its exception message.
        server.Routes["launcher-api/studio"] = (_, body) => body.Contains("\"save\"") ? Json(new { revision = "r1" }) : Json(new { error = "Projet introuvable." }, HttpStatusCode.NotFound);
        server.Routes["launcher-api/ai"] = (_, body) => body.Contains("conversations") ? Json(new { conversations = Array.Empty<object>() })
            : body.Contains("bootstrap") ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
            : Json(new { error = "Modèle saturé." }, HttpStatusCode.ServiceUnavailable);

        Assert.True((await client.AuthorizeStudioAsync(None)).Allowed);
        Assert.Equal("r1", (await client.StudioAsync(Body(new { action = "save" }), None)).GetProperty("revision").GetString());
        Assert.Equal("Projet introuvable.", (await Assert.ThrowsAsync<InvalidDataException>(() => client.StudioAsync(Body(new { action = "open" }), None))).Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.StudioAsync(Body(new { action = "delete" }), None));
        // A studio access valid for 600 seconds is refused, just as the longer application lease
        // was.
        server.Answer("launcher-api/studio/open", new StudioAccess(true, Now + 600));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.AuthorizeStudioAsync(None));

        Assert.Equal(JsonValueKind.Array, (await client.AiStudioAsync(Body(new { action = "conversations" }), None)).GetProperty("conversations").ValueKind);
        async Task<AiStudioFailure> Failed(object body) => await Assert.ThrowsAsync<AiStudioFailure>(() => client.AiStudioAsync(Body(body), None));
        // The route would answer 503 to "shell", so the 400 refused failure must come from the
        // client's own list of allowed actions.
        var unknown = await Failed(new { action = "shell" });
        Assert.Equal(("refused", 400), (unknown.Kind, unknown.Status));
        // Content of AiStudioRequestMax characters plus the rest of the body exceeds the limit,
        // and the client reports 413.
        Assert.Equal(413, (await Failed(new { action = "file.upload", content = new string('a', LauncherClient.AiStudioRequestMax) })).Status);
        Assert.Equal("session", (await Failed(new { action = "bootstrap" })).Kind);
        // A 503 with an error field keeps the server's text as the message and is classed as
        // server.
        var busy = await Failed(new { action = "message.send" });
        Assert.Equal(("Modèle saturé.", "server"), (busy.Message, busy.Kind));
    }

    [Fact]
    public async Task L7_Administration()
    {
        var license = new AdminLicense(Hex(32), 1, 2, "shop_pro", 2, null, null, [new(Device, 1, 2)]);
        server.Answer("launcher-api/admin/licenses", new AdminLicenses([license]));
        server.Answer("launcher-api/admin/users", new { users = new[] { new { id = 1 } } });
        server.Answer("launcher-api/admin/users/seats", new { users = Array.Empty<object>() });
        // Root status answers only on the developer host; elsewhere it is 403.
        server.Routes["launcher-root/status"] = (request, _) => request.RequestUri!.Host == "developer-preview.example"
            ? Json(new { queue = Array.Empty<object>() }) : new HttpResponseMessage(HttpStatusCode.Forbidden);

        Assert.Single(await client.AdminLicensesAsync(None));
        // Deactivating with device id "pc" is refused because of its shape.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.AdminLicensesAsync(None, Hex(32), "pc"));
        Assert.Equal(1, (await client.AdminUsersAsync(None)).GetProperty("users").GetArrayLength());
        // Two seats allow at most 4 simultaneous users (twice the seats), so 4 passes, 5 fails,
        // and an unknown application "other" is refused.
        await client.AdminUsersAsync(None, 1, "telvinia", 2, 4);
        await Assert.ThrowsAsync<InvalidDataException>(() => client.AdminUsersAsync(None, 1, "telvinia", 2, 5));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.AdminUsersAsync(None, 1, "other", 1));
        // An answer without a users array must be refused.
        server.Answer("launcher-api/admin/users", new { accounts = 1 });
        await Assert.ThrowsAsync<InvalidDataException>(() => client.AdminUsersAsync(None));

        var empty = Body(new { });
        // Before developer sign-in, root calls fail; passing true as the fourth argument yields
        // the message "Accès ROOT refusé.".
        await Assert.ThrowsAsync<InvalidDataException>(() => client.RootAsync("status", empty, None));
        Assert.Equal("Accès ROOT refusé.", (await Assert.ThrowsAsync<InvalidDataException>(() => client.RootAsync("status", empty, None, true))).Message);
        server.Answer("launcher-api/developer/login", new { accessToken = Hex(32) });
        server.Answer("launcher-api/heartbeat", Account(["theme-studio"]) with { IsDeveloper = true });
        await client.SignInDeveloperAsync("dev-pass", None);
        Assert.Equal(JsonValueKind.Array, (await client.RootAsync("status", empty, None)).GetProperty("queue").ValueKind);
        // An unknown root action is refused even in a developer session.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.RootAsync("shell", empty, None));
    }

    [Fact]
    public void L8_PublicFailures()
    {
        // Data carrying a public message and reference is used as is, flagged as a server
        // reference, and logged to errors.jsonl in the given folder.
        var served = new InvalidDataException("x") { Data = { ["PublicMessage"] = "Message du serveur.", ["PublicReference"] = "WELVAVEL-0123456789AB" } };
        Assert.Equal(new PublicFailureInfo("Message du serveur.", "WELVAVEL-0123456789AB", true, "failure"), PublicFailure.Parts(served, "test", root));
        Assert.Contains("WELVAVEL-0123456789AB", File.ReadAllText(Path.Combine(root, "errors.jsonl")));

        // When offline, the reference is generated locally (WELVAVEL- plus 12 hex digits) and is
        // not flagged as coming from the server.
        var offline = PublicFailure.Parts(new HttpRequestException("dns"), "test", root);
        Assert.Equal(("Le serveur ZenviRix est injoignable. Vérifiez votre connexion internet.", "offline", false), (offline.Message, offline.Kind, offline.ServerReference));
        Assert.Matches("^WELVAVEL-[A-F0-9]{12}$", offline.Reference);
        // A SocketException counts as offline even when it is only the inner exception.
        Assert.Equal("offline", PublicFailure.Parts(new Exception("x", new System.Net.Sockets.SocketException()), "test", root).Kind);
        Assert.Equal("forbidden", PublicFailure.Parts(new HttpRequestException("x", null, HttpStatusCode.Forbidden), "test", root).Kind);
        Assert.Equal("update", PublicFailure.Parts(new HttpRequestException("x", null, HttpStatusCode.UpgradeRequired), "test", root).Kind);
        Assert.Equal("update", PublicFailure.Parts(new InvalidDataException("x") { Data = { ["PublicCode"] = "launcher_update_required" } }, "test", root).Kind);

        // An InvalidDataException keeps its own message, while other exception types are hidden
        // behind the generic text.
        Assert.Equal("Version invalide.", PublicFailure.Parts(new InvalidDataException("Version invalide."), "test", root).Message);
        var hidden = PublicFailure.Parts(new InvalidOperationException("stack detail"), "test", root);
        Assert.Equal("ZenviRix a rencontré un problème. Réessayez ou contactez l’assistance.", hidden.Message);
        // A PublicReference on a plain Exception is not treated as a server reference and is
        // replaced by a fresh one.
        var forged = PublicFailure.Parts(new Exception { Data = { ["PublicReference"] = "EVIL-1" } }, "test", root);
        Assert.False(forged.ServerReference);
        Assert.NotEqual("EVIL-1", forged.Reference);
    }

    [Fact]
    public void L9_DeveloperConsoleAndItsGate()
    {
        var salt = RandomNumberGenerator.GetBytes(24);
        // The gate holds a 24-byte salt and the 32-byte PBKDF2-SHA256 hash of "console" at 210,000
        // iterations.
        var gate = new ConsoleAccessGate(salt, Rfc2898DeriveBytes.Pbkdf2("console", salt, 210_000, HashAlgorithmName.SHA256, 32));
        var now = DateTimeOffset.UtcNow;
        Assert.True(gate.Verify("console", now).Accepted);
        // The first four failures add no wait; the fifth, here with null, locks for 30 seconds.
        // Ten seconds later, even the right password gets the remaining 20, and at 30 seconds it
        // is accepted.
        for (var i = 0; i < 4; i++) Assert.Equal(new ConsoleAccessResult(false, 0), gate.Verify("wrong", now));
        Assert.Equal(new ConsoleAccessResult(false, 30), gate.Verify(null, now));
        Assert.Equal(new ConsoleAccessResult(false, 20), gate.Verify("console", now.AddSeconds(10)));
        Assert.True(gate.Verify("console", now.AddSeconds(30)).Accepted);
        Assert.False(ConsoleAccessGate.CreateDefault().Verify("", now).Accepted);

        // Parsing trims and ignores case, since " HELP " gives Help.
        Assert.Equal(LocalConsoleCommand.Help, DeveloperConsole.Parse(" HELP "));
        Assert.Equal(LocalConsoleCommand.SkipLogin, DeveloperConsole.Parse("skip-login"));
        Assert.Equal(LocalConsoleCommand.RootLogin, DeveloperConsole.Parse("login.root"));
        Assert.Equal(LocalConsoleCommand.RestoreLogin, DeveloperConsole.Parse("login.require"));
        Assert.Equal(LocalConsoleCommand.Clear, DeveloperConsole.Parse("clear"));
        Assert.Equal(LocalConsoleCommand.CheckUpdates, DeveloperConsole.Parse("updates.check"));
        Assert.Equal(LocalConsoleCommand.Unknown, DeveloperConsole.Parse("rm -rf"));
        Assert.Equal(LocalConsoleCommand.Unknown, DeveloperConsole.Parse(null));
        // "help" followed by 120 spaces is Unknown although it would trim to help, so the length
        // check applies to the untrimmed input.
        Assert.Equal(LocalConsoleCommand.Unknown, DeveloperConsole.Parse("help" + new string(' ', 120)));
    }

    [Fact]
    public void L10_MaximizeBoundsFollowTheWorkArea()
    {
        // Inputs are left, top, right, bottom; the result is the work area clipped to the monitor
        // and given as x, y, width, height relative to it. Monitor -1920..0 with work bottom 1040
        // gives 0, 0, 1920, 1040.
        Assert.Equal(new WindowMaximizeBounds(0, 0, 1920, 1040),
            WindowMaximizeBounds.FromWorkArea(new(-1920, 0, 0, 1080), new(-1920, 0, 0, 1040)));
        // The work area spills past the monitor, so it is clipped first: left 60 stays, top -10
        // becomes 0, and the right edge 2000 becomes 1920, giving a width of 1860.
        Assert.Equal(new WindowMaximizeBounds(60, 0, 1860, 1080),
            WindowMaximizeBounds.FromWorkArea(new(0, 0, 1920, 1080), new(60, -10, 2000, 1200)));
        // A work area entirely beside the monitor leaves nothing to clip to, so it throws
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => WindowMaximizeBounds.FromWorkArea(new(0, 0, 1920, 1080), new(1920, 0, 3840, 1080)));
    }
}
