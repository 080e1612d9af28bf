/*
 * Wraps one HttpClient that exchanges JSON with the launcher server for sign-in, the account
 * heartbeat, the module store, application licences, the studio, AI Studio and the admin and ROOT
 * routes. Sign-in and restore calls set the shared state: the current origin and the bearer
 * Authorization header. Application activation adds a device header. Every later call reuses that
 * state. Each call follows the same path: check the arguments locally, POST to a route under the
 * current origin, and turn failures into exceptions with user-facing French messages through
 * EnsureSuccess, EnsureStoreSuccess or AiStudioFailure. It then parses the body and rejects any
 * response outside fixed bounds before returning it. SignOutAsync clears the token and puts the
 * origin back to Origin.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telvinia.Core;

namespace RaltaRel.Launcher.Core;

public sealed class LauncherClient : IDisposable
{
    /// <summary>
    /// Whitelist of AI Studio actions, compared with ordinal (exact, case-sensitive) matching.
    /// ValidateAiStudioRequest refuses any request whose "action" string is not in this set before
    /// anything is sent.
    /// </summary>
    public static readonly IReadOnlySet<string> AiStudioActions = new HashSet<string>(StringComparer.Ordinal)
    {
        "bootstrap",
        "site",
        "conversations",
        "conversation.create",
        "conversation.get",
        "conversation.rename",
        "conversation.favourite",
        "conversation.archive",
        "conversation.move",
        "conversation.delete",
        "conversation.export",
        "message.send",
        "message.edit",
        "message.regenerate",
        "message.stop",
        "message.poll",
        "projects",
        "project.create",
        "project.get",
        "project.update",
        "project.archive",
        "project.delete",
        "file.upload",
        "file.preview",
        "file.delete",
        "files"
    };

    /// <summary>
    /// Upper bound on the UTF-8 size of the raw request JSON: 7 × 1024 × 1024 = 7,340,032 bytes.
    /// </summary>
    public const int AiStudioRequestMax = 7 * 1024 * 1024;

    /// <summary>
    /// Throws AiStudioFailure with kind "refused" for a bad request. Status 400 covers a non-object
    /// root, a missing or non-string "action", or an action not in AiStudioActions. Status 413
    /// covers a request over AiStudioRequestMax. The action check runs first, so an oversized
    /// request with an unknown action reports 400.
    /// </summary>
    public static void ValidateAiStudioRequest(JsonElement request)
    {
        if (request.ValueKind != JsonValueKind.Object
            || !request.TryGetProperty("action", out var action)
            || action.ValueKind != JsonValueKind.String
            || !AiStudioActions.Contains(action.GetString()!))
        {
            throw new AiStudioFailure("Action AI Studio Pro inconnue.", "refused", 400);
        }
        if (Encoding.UTF8.GetByteCount(request.GetRawText()) > AiStudioRequestMax)
        {
            throw new AiStudioFailure("Le fichier dépasse la taille autorisée.", "refused", 413);
        }
    }

    /// <summary>
    /// Sends one AI Studio request and returns a detached copy of the JSON reply. Every failure
    /// becomes an AiStudioFailure whose kind tells the caller how to react: "offline" for network
    /// loss or timeout, "session" for 401 or 426, "server" for 5xx or an unreadable success body,
    /// and "refused" for other errors.
    /// </summary>
    public async Task<JsonElement> AiStudioAsync(
        JsonElement request,
        CancellationToken ct)
    {
        ValidateAiStudioRequest(request);
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(new Uri(apiOrigin, "launcher-api/ai"), request, ct);
        }
        catch (HttpRequestException)
        {
            throw new AiStudioFailure(
                "Connexion au serveur interrompue. Vos conversations sont conservées : la réponse reprendra dès le retour du réseau.",
                "offline");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new AiStudioFailure(
                "Le serveur ne répond pas. Nouvelle tentative automatique.",
                "offline");
        }
        // The response is disposed on every exit path below, including all the throws.
        using (response)
        {
            string text;
            try { text = await response.Content.ReadAsStringAsync(ct); }
            catch (HttpRequestException)
            {
                throw new AiStudioFailure(
                    "Connexion au serveur interrompue pendant la réponse.",
                    "offline");
            }
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    using var data = JsonDocument.Parse(text);
                    // Clone is required because the JsonDocument is disposed when this block ends.
                    // The returned element would otherwise point into freed memory.
                    return data.RootElement.Clone();
                }
                catch (JsonException)
                {
                    throw new AiStudioFailure(
                        "Réponse du serveur illisible. Réessayez.",
                        "server",
                        (int)response.StatusCode);
                }
            }
            var status = (int)response.StatusCode;
            // 401 and 426 are checked before the body is read, so a server error text never
            // replaces these two messages.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new AiStudioFailure("Session expirée. Reconnectez-vous dans le launcher.", "session", status);
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                throw new AiStudioFailure("Mettez à jour le launcher pour utiliser AI Studio Pro.", "session", status);
            string? message = null;
            // A JSON "error" string from the server is shown only if it has 1 to 499 characters. A
            // parse failure is swallowed and the generic message below is used instead.
            try
            {
                using var data = JsonDocument.Parse(text);
                if (data.RootElement.TryGetProperty("error", out var errorValue)
                    && errorValue.ValueKind == JsonValueKind.String)
                {
                    string? serverMessage = errorValue.GetString();
                    if (serverMessage != null && serverMessage.Length > 0 && serverMessage.Length < 500)
                        message = serverMessage;
                }
            }
            catch (JsonException) { }
            if (message != null)
            {
                // Example: status 503 with {"error":"Quota"} throws "Quota" with kind "server".
                // Status 404 with the same body throws kind "refused".
                throw new AiStudioFailure(message, status >= 500 ? "server" : "refused", status);
            }
            // When the body carries no usable message, the error-reference response header is
            // appended, but only if it is 40 characters or fewer. TryGetValues leaves references
            // null when the header is absent, so no reference is added.
            response.Headers.TryGetValues("X-Welvavel-Error-Reference", out IEnumerable<string>? references);
            var reference = references?.FirstOrDefault();
            throw new AiStudioFailure(
                "Le service AI Studio Pro est momentanément indisponible."
                + (reference != null && reference.Length <= 40 ? " Référence : " + reference : ""),
                status >= 500 ? "server" : "refused",
                status);
        }
    }

    /// <summary>
    /// Returns the package download response unread (ResponseHeadersRead), so the caller can stream
    /// the body and must dispose the response. The URL is accepted only if it is absolute https
    /// with the current origin's host, the default port, this exact path and no user info.
    /// </summary>
    public async Task<HttpResponseMessage> DownloadTelviniaPackageAsync(
        string url,
        CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != "https"
            || uri.Host != apiOrigin.Host
            || !uri.IsDefaultPort
            || uri.AbsolutePath != "/launcher-api/telvinia/package"
            || uri.UserInfo.Length != 0)
        {
            throw new InvalidDataException("Adresse de téléchargement refusée.");
        }
        var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        // On a non-success status EnsureStoreSuccess throws. The response is disposed before
        // rethrowing, because ownership only passes to the caller on success.
        try { await EnsureStoreSuccess(response, ct); return response; }
        catch { response.Dispose(); throw; }
    }

    /// <summary>
    /// Single client shared by every call. Its default headers hold the session token and the
    /// device header, so changes made by one method affect all later requests.
    /// </summary>
    private readonly HttpClient http;

    /// <summary>
    /// Origin used to build every API route. It is switched to DeveloperOrigin by developer sign-in
    /// or by restoring a developer session. SignInAsync, SignOutAsync and AccountLoginAsync reset
    /// it to Origin.
    /// </summary>
    private Uri apiOrigin = Origin;

    /// <summary>
    /// A handler can be injected, for example in tests. Otherwise ServerHttp.CreateHandler supplies
    /// one. The 16 MiB cap limits buffered response reads.
    /// </summary>
    public LauncherClient(HttpMessageHandler? handler = null)
    {
        http = new HttpClient(handler ?? ServerHttp.CreateHandler())
        {
            Timeout = TimeSpan.FromSeconds(45),
            MaxResponseContentBufferSize = 16 * 1024 * 1024
        };
        // Builds the User-Agent version from the entry assembly's informational version, dropping
        // build metadata after '+': "1.4.2+abc123" becomes "1.4.2". With no entry assembly or
        // attribute the value is "development". Anything that ModuleInstaller.ValidVersion rejects
        // is replaced by "0.0.0".
        var version = Assembly.GetEntryAssembly()?
            .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "development";
        if (!ModuleInstaller.ValidVersion(version)) version = "0.0.0";
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"RaltaRel-Launcher/{version}");
    }

    /// <summary>
    /// Shared guard that throws InvalidDataException unless ApplicationLicenseValidation.Known
    /// accepts the application id. Every application-licence method calls it before sending.
    /// </summary>
    private static void Application(string application)
    {
        if (!ApplicationLicenseValidation.Known(application))
        {
            throw new InvalidDataException("Application inconnue.");
        }
    }

    /// <summary>
    /// Fetches the price summary for one application. ApplicationLicenseValidation.Offer checks the
    /// offer fields. The quote must also name the requested application, have an account name of 1
    /// to 160 characters, and have a non-null email of at most 254 characters.
    /// </summary>
    public async Task<ApplicationQuote> QuoteApplicationAsync(
        string application,
        CancellationToken ct)
    {
        Application(application);
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/applications/quote"),
            new { application },
            ct);
        await EnsureStoreSuccess(response, ct);
        var quote = await response.Content.ReadFromJsonAsync<ApplicationQuote>(Json, ct)
            ?? throw new InvalidDataException("Récapitulatif indisponible.");
        ApplicationLicenseValidation.Offer(
            quote.ApplicationId,
            quote.Name,
            quote.Description,
            quote.PriceCents,
            quote.Currency,
            quote.DeviceLimit);
        if (quote.ApplicationId != application
            || quote.AccountName is not { Length: > 0 and <= 160 }
            || quote.Email is null or { Length: > 254 })
        {
            throw new InvalidDataException("Récapitulatif invalide.");
        }
        return quote;
    }

    /// <summary>
    /// Places an order for an application. Nothing is sent unless the terms were accepted and
    /// billing details are present. The returned licence must be for the same application, "active"
    /// and recorded. Only an order totalling 0 in EUR is accepted, so any priced order is rejected
    /// here as unconfirmed.
    /// </summary>
    public async Task<ApplicationOrder> AcquireApplicationAsync(
        string application,
        BillingDetails billing,
        bool termsAccepted,
        CancellationToken ct)
    {
        Application(application);
        if (!termsAccepted || billing == null)
        {
            throw new InvalidDataException("Commande incomplète.");
        }
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/applications/checkout"),
            new { application, confirm = true, billing, termsAccepted },
            ct);
        await EnsureStoreSuccess(response, ct);
        var order = await response.Content.ReadFromJsonAsync<ApplicationOrder>(Json, ct)
            ?? throw new InvalidDataException("La commande n’a pas été confirmée.");
        ApplicationLicenseValidation.License(order.License);
        if (order.License.ApplicationId != application
            || order.License.Status != "active"
            || !order.License.OrderRecorded
            || order.TotalCents != 0
            || order.Currency != "EUR")
        {
            throw new InvalidDataException("La commande n’a pas été confirmée.");
        }
        return order;
    }

    /// <summary>
    /// Activates this computer for an application. The device id must pass StoreValidation.Device,
    /// and the display name must be 1 to 80 characters with no control characters.
    /// </summary>
    public async Task<ApplicationLease> ActivateApplicationAsync(
        string application,
        string device,
        string name,
        CancellationToken ct)
    {
        Application(application);
        if (!StoreValidation.Device(device) || name is null or { Length: 0 or > 80 } || name.Any(char.IsControl))
        {
            throw new InvalidDataException("Ordinateur non identifié.");
        }
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/applications/activate"),
            new { application, device, name },
            ct);
        await EnsureStoreSuccess(response, ct);
        var lease = ApplicationLicenseValidation.Lease(
            await response.Content.ReadFromJsonAsync<ApplicationLease>(Json, ct),
            application);
        // Remove comes before Add because Add would append a second value to an existing header.
        // After activation every later request carries this device id.
        http.DefaultRequestHeaders.Remove("X-Welvavel-Application-Device");
        http.DefaultRequestHeaders.Add("X-Welvavel-Application-Device", device);
        return lease;
    }

    /// <summary>
    /// Checks that the server still holds a lease for this device.
    /// ApplicationLicenseValidation.Lease validates the possibly null lease against the requested
    /// application and returns it.
    /// </summary>
    public async Task<ApplicationLease> VerifyApplicationAsync(
        string application,
        string device,
        CancellationToken ct)
    {
        Application(application);
        if (!StoreValidation.Device(device)) throw new InvalidDataException("Ordinateur invalide.");
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/applications/verify"),
            new { application, device },
            ct);
        await EnsureStoreSuccess(response, ct);
        var lease = await response.Content.ReadFromJsonAsync<ApplicationLease>(Json, ct);
        return ApplicationLicenseValidation.Lease(lease, application);
    }

    /// <summary>
    /// Fetches licence details for one application. The details must include a licence key that
    /// StoreValidation.License accepts and a non-null list of at most two devices. Each device
    /// needs a valid id and a non-null name of at most 160 characters; an empty name is allowed.
    /// </summary>
    public async Task<ApplicationLicenseDetails> ApplicationLicenseAsync(
        string application,
        CancellationToken ct)
    {
        Application(application);
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/applications/license"),
            new { application },
            ct);
        await EnsureStoreSuccess(response, ct);
        var details = await response.Content.ReadFromJsonAsync<ApplicationLicenseDetails>(Json, ct)
            ?? throw new InvalidDataException("Licence indisponible.");
        ApplicationLicenseValidation.License(details.License);
        if (details.License.ApplicationId != application
            || !StoreValidation.License(details.LicenseKey)
            || details.Devices == null || details.Devices.Length > 2
            || details.Devices.Any(device => !StoreValidation.Device(device.DeviceId) || device.Name is not { Length: <= 160 }))
        {
            throw new InvalidDataException("Licence serveur invalide.");
        }
        return details;
    }

    /// <summary>
    /// Releases this device from an application licence. Success is signalled only by
    /// EnsureStoreSuccess not throwing, and the body is ignored.
    /// </summary>
    public async Task DeactivateApplicationAsync(
        string application,
        string device,
        CancellationToken ct)
    {
        Application(application);
        if (!StoreValidation.Device(device)) throw new InvalidDataException("Ordinateur invalide.");
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/applications/deactivate"),
            new { application, device },
            ct);
        await EnsureStoreSuccess(response, ct);
    }

    /// <summary>
    /// True only while the current origin is DeveloperOrigin. It gates RootAsync and RememberAsync.
    /// </summary>
    public bool DeveloperSession => apiOrigin == DeveloperOrigin;

    /// <summary>
    /// Browser sign-in with a PKCE-style proof. The browser opens the start page with state and
    /// challenge, then this method polls with state and verifier until the server returns a token.
    /// The whole wait is capped at 5 minutes by a token linked to the caller's cancellation.
    /// </summary>
    public async Task<LauncherAccount> SignInAsync(
        Action<Uri> browser,
        Action<string> progress,
        CancellationToken cancellation)
    {
        apiOrigin = Origin;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var ct = timeout.Token;
        // state is 32 random bytes as 64 lowercase hex characters. verifier is 32 random bytes as
        // unpadded base64url (43 characters). challenge is the base64url SHA-256 of the verifier,
        // also 43 characters.
        var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var verifier = Base64(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // An 8-hex-character code derived from state and challenge, shown as two groups of four
        // (for example "1A2B 3C4D"). The user compares it with the code on the website before
        // authorizing.
        var authCode = Convert.ToHexString(SHA256.HashData(
            Encoding.ASCII.GetBytes(state + "." + challenge))).Substring(0, 8);
        progress("Comparez le code " + authCode[..4] + " " + authCode[4..]
            + " sur le site, puis autorisez le launcher.");
        browser(new Uri(Origin,
            "launcher-auth/start?delivery=server&state=" + state +
            "&code_challenge=" + challenge));

        // Each loop builds a fresh form, because request content cannot be reused after a send.
        // The auth routes always use Origin, never the developer origin.
        while (true)
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["state"] = state,
                ["code_verifier"] = verifier
            });
            using var response = await http.PostAsync(
                new Uri(Origin, "launcher-auth/poll"), form, ct);
            // 202 means the user has not authorized yet, so the next poll waits 3 s. 429 waits 10
            // s. The delay honours the 5-minute timeout, which ends the loop with cancellation.
            if (response.StatusCode is HttpStatusCode.Accepted
                or HttpStatusCode.TooManyRequests)
            {
                await Task.Delay(TimeSpan.FromSeconds(
                    response.StatusCode == HttpStatusCode.TooManyRequests ? 10 : 3), ct);
                continue;
            }
            EnsureSuccess(response);
            var text = await response.Content.ReadAsStringAsync(ct);
            using var data = JsonDocument.Parse(text);
            var token = data.RootElement.GetProperty("access_token").GetString();
            // The token must be exactly 64 ASCII hex digits. A missing access_token throws
            // KeyNotFoundException from GetProperty before this check.
            if (token is not { Length: 64 } || !token.All(char.IsAsciiHexDigit))
            {
                throw new InvalidDataException("Autorisation invalide.");
            }
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Bearer", token);
            // The heartbeat confirms the token and returns the account. If it fails, the token is
            // revoked and cleared before rethrowing, so no half-signed-in state remains.
            try
            {
                return await HeartbeatAsync(ct);
            }
            catch
            {
                await SignOutAsync(CancellationToken.None);
                throw;
            }
        }
    }

    /// <summary>
    /// Developer sign-in with a password of 1 to 128 characters. The old token is cleared and the
    /// origin switched before posting, so the login goes to DeveloperOrigin without a bearer
    /// header.
    /// </summary>
    public async Task<LauncherAccount> SignInDeveloperAsync(
        string password,
        CancellationToken ct)
    {
        if (password is not { Length: > 0 and <= 128 })
        {
            throw new InvalidDataException("Saisissez le mot de passe développeur.");
        }
        http.DefaultRequestHeaders.Authorization = null;
        apiOrigin = DeveloperOrigin;
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/developer/login"),
            new { password },
            ct);
        // All failures map to one message, except 429, which gets the rate-limit message. No
        // server text is shown.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidDataException(
                response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "Trop de tentatives. Patientez une minute avant de réessayer."
                    : "Connexion développeur refusée. Vérifiez le mot de passe et " +
                      "l’activation du compte.");
        }
        var authorization = await response.Content.ReadFromJsonAsync<ModuleAuthorization>(
            Json, ct);
        var token = authorization?.AccessToken;
        if (token is not { Length: 64 } || !token.All(char.IsAsciiHexDigit))
        {
            throw new InvalidDataException("Autorisation développeur invalide.");
        }
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer", token);
        // A heartbeat that succeeds but does not report IsDeveloper is also treated as failure.
        // SignOutAsync then revokes the token and puts the origin back to Origin.
        try
        {
            var account = await HeartbeatAsync(ct);
            if (!account.IsDeveloper)
            {
                throw new InvalidDataException(
                    "Le serveur n’a pas confirmé le compte développeur.");
            }
            return account;
        }
        catch
        {
            await SignOutAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Loads the account catalogue and rejects it unless every part stays within fixed bounds.
    /// Sign-in, developer sign-in and restore all end here, so an invalid catalogue fails the
    /// session.
    /// </summary>
    public async Task<LauncherAccount> HeartbeatAsync(CancellationToken ct)
    {
        using var response = await http.PostAsync(
            new Uri(apiOrigin, "launcher-api/heartbeat"), null, ct);
        EnsureSuccess(response);
        var account = await response.Content.ReadFromJsonAsync<LauncherAccount>(Json, ct)
            ?? throw new InvalidDataException("Compte indisponible.");
        // Display name must be 1 to 160 characters and at most 16 applications are allowed. The
        // list must contain "telvinia" exactly when LauncherRelease is present: both or neither.
        if (!(account.DisplayName is { Length: > 0 and <= 160 }
              && account.Applications is { Length: <= 16 }
              && account.Applications.Contains("telvinia") == (account.LauncherRelease != null)))
        {
            throw new InvalidDataException("Catalogue de compte invalide.");
        }
        if (account.LauncherRelease != null)
        {
            ModuleInstaller.Validate(account.LauncherRelease);
        }
        if (account.Modules is { Length: > 128 })
        {
            throw new InvalidDataException("Catalogue trop volumineux.");
        }
        // At most 128 modules, each checked by StoreValidation.Module. A null list counts as
        // empty.
        foreach (var module in account.Modules ?? []) StoreValidation.Module(module);
        if (account.ApplicationCatalog is { Length: > 2 } || account.ApplicationLicenses is { Length: > 2 })
        {
            throw new InvalidDataException("Catalogue d’applications invalide.");
        }
        foreach (var application in account.ApplicationCatalog ?? [])
        {
            ApplicationLicenseValidation.Offer(
                application.ApplicationId,
                application.Name,
                application.Description,
                application.PriceCents,
                application.Currency,
                application.DeviceLimit);
        }
        foreach (var license in account.ApplicationLicenses ?? [])
        {
            ApplicationLicenseValidation.License(license);
        }
        // Rejects duplicate (SiteId, ModuleId) pairs. For example, three modules where two share a
        // pair give 2 distinct pairs against a length of 3, which throws.
        if ((account.Modules ?? []).Select(m => (m.SiteId, m.ModuleId)).Distinct().Count()
            != (account.Modules?.Length ?? 0))
        {
            throw new InvalidDataException("Catalogue dupliqué.");
        }
        if (account.Sites is { Length: > 100 })
            throw new InvalidDataException("Trop de sites dans le catalogue.");
        foreach (var site in account.Sites ?? [])
        {
            if (site.SiteId is not { Length: > 0 and <= 80 }
                || site.Name is not { Length: > 0 and <= 190 }
                || site.Domain is not { Length: <= 255 })
            {
                throw new InvalidDataException("Site du catalogue invalide.");
            }
            // Both OpenUrl and EditUrl must be absolute https on the same host as Origin, on the
            // default port, with no user info and a path of exactly "/site" or "/app-editor". A
            // null URL fails TryCreate.
            if (!new[] { site.OpenUrl, site.EditUrl }.All(value =>
                    Uri.TryCreate(value, UriKind.Absolute, out var u)
                    && u.Scheme == "https" && u.Host == "zenvirix.com"
                    && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo)
                    && u.AbsolutePath is "/site" or "/app-editor"))
            {
                throw new InvalidDataException("Adresse de site non autorisée.");
            }
        }
        if (account.LatestVersion != null
            && !ModuleInstaller.ValidVersion(account.LatestVersion))
        {
            throw new InvalidDataException("Version publiée invalide.");
        }
        if (account.EditableThemes is { Length: > 200 })
        {
            throw new InvalidDataException("Catalogue de thèmes invalide.");
        }
        foreach (var theme in account.EditableThemes ?? [])
        {
            string expectedEdit = "https://zenvirix.com/app-editor?site=" +
                Uri.EscapeDataString(theme.SiteId ?? "") + "&theme=" +
                Uri.EscapeDataString(theme.ThemeKey ?? "");
            if (theme.Name is not { Length: > 0 and <= 190 }
                || theme.SiteName is not { Length: > 0 and <= 190 }
                || theme.SiteId is not { Length: > 0 and <= 80 }
                || theme.ThemeKey is not { Length: > 0 and <= 80 }
                || theme.EditUrl != expectedEdit)
            {
                throw new InvalidDataException("Adresse de thème invalide.");
            }
        }
        return account;
    }

    /// <summary>
    /// Opens a store module on this device. The module and device id are checked first, and
    /// StoreValidation.Open checks the reply against the module's site id.
    /// </summary>
    public async Task<StoreOpen> OpenStoreAsync(
        StoreModule module, string deviceId, CancellationToken ct)
    {
        StoreValidation.Module(module);
        if (!StoreValidation.Device(deviceId))
            throw new InvalidDataException("Ordinateur non identifié.");
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/modules/open"),
            new { siteId = module.SiteId, moduleId = module.ModuleId, deviceId }, ct);
        await EnsureStoreSuccess(response, ct);
        var open = await response.Content.ReadFromJsonAsync<StoreOpen>(Json, ct)
            ?? throw new InvalidDataException("Module indisponible.");
        StoreValidation.Open(open, module.SiteId);
        return open;
    }

    /// <summary>
    /// Lists the devices on a module licence. The list allows at most 20 devices, each with a valid
    /// id, ActivatedAt not negative and LastSeen not before ActivatedAt.
    /// </summary>
    public async Task<LicenseDevice[]> DevicesAsync(StoreModule module, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/modules/devices"),
            new { siteId = module.SiteId, moduleId = module.ModuleId }, ct);
        await EnsureStoreSuccess(response, ct);
        var list = (await response.Content.ReadFromJsonAsync<LicenseDevices>(Json, ct))?.Devices
            ?? throw new InvalidDataException("Liste indisponible.");
        if (list.Length > 20 || list.Any(d => !StoreValidation.Device(d.DeviceId)
            || d.ActivatedAt < 0 || d.LastSeen < d.ActivatedAt))
            throw new InvalidDataException("Liste d’ordinateurs invalide.");
        return list;
    }

    /// <summary>
    /// Verifies a module licence key for this device. The reply must pass StoreValidation.Open and
    /// carry a licence whose key equals the one sent.
    /// </summary>
    public async Task<StoreOpen> VerifyStoreAsync(
        StoreModule module, string deviceId, string licenseKey, CancellationToken ct)
    {
        StoreValidation.Module(module);
        if (!StoreValidation.Device(deviceId) || !StoreValidation.License(licenseKey))
            throw new InvalidDataException("Licence ou ordinateur invalide.");
        using var response = await http.PostAsJsonAsync(new Uri(apiOrigin,
            "launcher-api/modules/verify"), new
            { siteId = module.SiteId, moduleId = module.ModuleId, deviceId, licenseKey }, ct);
        await EnsureStoreSuccess(response, ct);
        var open = await response.Content.ReadFromJsonAsync<StoreOpen>(Json, ct)
            ?? throw new InvalidDataException("Vérification indisponible.");
        StoreValidation.Open(open, module.SiteId);
        // FixedTimeEquals compares the ASCII bytes in time that does not depend on where they
        // differ. Keys of different lengths compare unequal.
        if (open.License == null
            || !CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(licenseKey), Encoding.ASCII.GetBytes(open.License.LicenseKey)))
        {
            throw new InvalidDataException("La licence vérifiée ne correspond pas au module.");
        }
        return open;
    }

    /// <summary>
    /// Releases a module licence from a device. Only the device id is checked locally, and the body
    /// is ignored on success.
    /// </summary>
    public async Task DeactivateAsync(StoreModule module, string deviceId, CancellationToken ct)
    {
        if (!StoreValidation.Device(deviceId)) throw new InvalidDataException("Ordinateur invalide.");
        using var response = await http.PostAsJsonAsync(new Uri(apiOrigin,
            "launcher-api/modules/deactivate"), new
            { siteId = module.SiteId, moduleId = module.ModuleId, deviceId }, ct);
        await EnsureStoreSuccess(response, ct);
    }

    /// <summary>
    /// Requests permission to open the studio. The grant must be allowed and valid for at most 95
    /// seconds from now. For example, with now = 1000 only ValidUntil from 1001 to 1095 is
    /// accepted.
    /// </summary>
    public async Task<StudioAccess> AuthorizeStudioAsync(CancellationToken ct)
    {
        using var response = await http.PostAsync(
            new Uri(apiOrigin, "launcher-api/studio/open"), null, ct);
        EnsureSuccess(response);
        var access = await response.Content.ReadFromJsonAsync<StudioAccess>(Json, ct);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (access == null || !access.Allowed || access.ValidUntil <= now
            || access.ValidUntil > now + 95)
            throw new InvalidDataException("Autorisation de l’atelier invalide.");
        return access;
    }

    /// <summary>
    /// Without licenseId this lists all licences. With licenseId it deactivates that licence's
    /// device and returns the updated list. In that case both ids must pass the
    /// StoreValidation.Device check.
    /// </summary>
    public async Task<AdminLicense[]> AdminLicensesAsync(
        CancellationToken ct,
        string? licenseId = null,
        string? deviceId = null)
    {
        if (licenseId != null && (!StoreValidation.Device(licenseId)
                                   || !StoreValidation.Device(deviceId)))
        {
            throw new InvalidDataException("Activation invalide.");
        }
        string route = licenseId == null
            ? "launcher-api/admin/licenses"
            : "launcher-api/admin/licenses/deactivate";
        using var response = await http.PostAsJsonAsync(new Uri(apiOrigin, route),
            new { licenseId, deviceId }, ct);
        await EnsureStoreSuccess(response, ct);
        AdminLicense[] list = (await response.Content.ReadFromJsonAsync<AdminLicenses>(
            Json, ct))?.Licenses ?? throw new InvalidDataException("Licences indisponibles.");
        // The list allows at most 100 licences. Each must be non-null with a valid id, a device
        // limit of 1 to 20 and a non-null list of at most 20 valid devices.
        if (list.Length > 100 || list.Any(l => l == null || !StoreValidation.Device(l.LicenseId)
                                            || l.DeviceLimit is < 1 or > 20
                                            || l.Devices == null || l.Devices.Length > 20
                                            || l.Devices.Any(d => !StoreValidation.Device(d.DeviceId))))
            throw new InvalidDataException("Registre des licences invalide.");
        return list;
    }

    /// <summary>
    /// Turns a failed store-style response into an exception and returns normally only on success.
    /// A known "code" in the JSON body selects the French message. A "reference" is kept only if it
    /// matches WELVAVEL- followed by 12 uppercase hex digits. A body that is not JSON, lacks "code"
    /// or has a non-string value leaves the generic message, but a reference read before the
    /// failure is still kept.
    /// </summary>
    private static async Task EnsureStoreSuccess(
        HttpResponseMessage response,
        CancellationToken ct,
        bool credentialRequest = false)
    {
        if (response.IsSuccessStatusCode) return;
        string message = "Cette action a rencontré un problème. Réessayez ou contactez l’assistance.";
        string? reference = null;
        try
        {
            using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (data.RootElement.TryGetProperty("reference", out var refValue)
                && refValue.GetString() is string serverRef
                && Regex.IsMatch(serverRef, "^WELVAVEL-[A-F0-9]{12}$"))
            {
                reference = serverRef;
            }
            string? code = data.RootElement.GetProperty("code").GetString();
            message = code switch
            {
                "login_refused" => "E-mail ou mot de passe incorrect.",
                "login_rate_limited" => "Trop de tentatives. Patientez quelques minutes avant de réessayer.",
                "mfa_invalid" => "Ce code ne fonctionne pas. Réessayez ou utilisez un code de secours.",
                "mfa_expired" => "Cette connexion a expiré. Recommencez avec votre e-mail et votre mot de passe.",
                "device_limit_reached" => "Cette licence est déjà activée sur deux ordinateurs. Libérez une place dans Ordinateurs.",
                "license_not_active" => "Ce module n’est plus actif. Vérifiez son achat ou son abonnement sur ZenviRix.",
                "license_revoked" => "Cette licence n’est plus active. Contactez l’assistance.",
                "module_forbidden" => "Ce module n’appartient pas à votre compte ou à votre boutique.",
                "billing_required" => "Complétez vos coordonnées de facturation.",
                "launcher_update_required" => "Mettez à jour l’application pour utiliser cette fonction en ligne. Le reste de l’application reste disponible.",
                "application_concurrent_limit" => "Cette licence est déjà utilisée en même temps sur le nombre d’ordinateurs autorisé. Fermez l’application sur un autre ordinateur ou demandez une licence supplémentaire.",
                "seats_invalid" => "Ce nombre de licences n’est pas autorisé (1 à 10 licences, 2 ordinateurs par licence).",
                "legal_terms_required" => "Acceptez les CGV et les CGU pour confirmer la commande.",
                _ => message,
            };
            // This second lookup covers application-licence codes. Its default keeps the message
            // chosen above, so codes outside both tables end with the generic text.
            if (data.RootElement.GetProperty("code").GetString() is { } appCode)
            {
                message = appCode switch
                {
                    "application_license_required" => "Obtenez la licence gratuite de cette application avant de l’installer ou de l’ouvrir.",
                    "application_license_revoked" => "Cette licence n’est plus active. Contactez l’assistance.",
                    "application_license_expired" => "La licence de cette application a expiré.",
                    "application_device_not_active" => "Cet ordinateur a été retiré de la licence. Activez-le à nouveau ou gérez vos ordinateurs.",
                    "application_device_required" => "Mettez à jour le launcher pour utiliser les licences d’applications.",
                    "application_forbidden" => "Votre compte n’a pas les autorisations nécessaires pour cette application.",
                    _ => message,
                };
            }
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        // Outside credential requests, a 401 goes to EnsureSuccess, which throws
        // HttpRequestException with the session-expired message. Login calls pass
        // credentialRequest so that codes such as login_refused keep their own message.
        if (response.StatusCode == HttpStatusCode.Unauthorized && !credentialRequest) EnsureSuccess(response);
        var error = new InvalidDataException(message);
        // Callers read PublicMessage, PublicReference and PublicCode from Data. PublicCode is set
        // from the 426 status even when the body had no code.
        error.Data["PublicMessage"] = message;
        if (reference != null)
        {
            error.Data["PublicReference"] = reference;
        }
        if (response.StatusCode == HttpStatusCode.UpgradeRequired)
        {
            error.Data["PublicCode"] = "launcher_update_required";
        }
        throw error;
    }

    /// <summary>
    /// Gets a 64-hex-digit launch token for the given version and returns it without storing it. A
    /// 409 maps to the "version changed" message in EnsureSuccess.
    /// </summary>
    public async Task<string> AuthorizeTelviniaAsync(string version, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/telvinia/launch"),
            new { version }, ct);
        EnsureSuccess(response);
        var authorization = await response.Content.ReadFromJsonAsync<ModuleAuthorization>(
            Json, ct);
        var token = authorization?.AccessToken;
        if (token is not { Length: 64 } || !token.All(char.IsAsciiHexDigit))
        {
            throw new InvalidDataException("Autorisation de module invalide.");
        }
        return token;
    }

    /// <summary>
    /// Revokes the token only if one is set. The finally block clears the header and restores
    /// Origin even when the revoke request fails or is cancelled, and the failure still propagates.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct)
    {
        try
        {
            if (http.DefaultRequestHeaders.Authorization != null)
                using (await http.PostAsync(new Uri(apiOrigin, "launcher-auth/revoke"), null, ct))
                    return;
        }
        finally
        {
            http.DefaultRequestHeaders.Authorization = null;
            apiOrigin = Origin;
        }
    }

    /// <summary>
    /// Sends one of four ROOT actions. It requires a developer session or ownerAccess. The payload
    /// limit of 550,000 is counted in characters of the raw JSON text, not bytes.
    /// </summary>
    public async Task<JsonElement> RootAsync(
        string action, JsonElement payload, CancellationToken ct, bool ownerAccess = false)
    {
        if (action is not ("status" or "approve" or "restore" or "replace")
            || !(DeveloperSession || ownerAccess))
        {
            throw new InvalidDataException("La session ROOT est requise.");
        }
        if (payload.GetRawText().Length > 550_000) throw new InvalidDataException("Fichiers trop volumineux.");
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-root/" + action), payload, ct);
        // A 401 becomes the session-expired HttpRequestException. 403 and every other failure
        // become InvalidDataException with an optional reference from the response header.
        if (response.StatusCode == HttpStatusCode.Unauthorized) EnsureSuccess(response);
        if (!response.IsSuccessStatusCode)
        {
            var exception = new InvalidDataException(response.StatusCode == HttpStatusCode.Forbidden
                ? "Accès ROOT refusé."
                : "L’opérateur ROOT n’a pas accepté cette action. Actualisez son état avant de réessayer.");
            if (response.Headers.TryGetValues("X-Welvavel-Error-Reference", out var references))
                exception.Data["PublicReference"] = references.FirstOrDefault();
            throw exception;
        }
        using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return data.RootElement.Clone();
    }

    /// <summary>
    /// Starts a module purchase and returns the payment URL. StoreValidation.Checkout validates the
    /// URL. A missing "url" property throws KeyNotFoundException.
    /// </summary>
    public async Task<Uri> CheckoutAsync(StoreModule module, CancellationToken ct)
    {
        StoreValidation.Module(module);
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/modules/checkout"),
            new { siteId = module.SiteId, moduleId = module.ModuleId }, ct);
        await EnsureStoreSuccess(response, ct);
        using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return StoreValidation.Checkout(data.RootElement.GetProperty("url").GetString());
    }

    /// <summary>
    /// Returns the server's "paid" flag for a module checkout. A missing or non-boolean value
    /// throws rather than returning false.
    /// </summary>
    public async Task<bool> ConfirmCheckoutAsync(StoreModule module, CancellationToken ct)
    {
        StoreValidation.Module(module);
        using var response = await http.PostAsJsonAsync(new Uri(apiOrigin,
            "launcher-api/modules/checkout/status"), new
            { siteId = module.SiteId, moduleId = module.ModuleId }, ct);
        await EnsureStoreSuccess(response, ct);
        using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return data.RootElement.GetProperty("paid").GetBoolean();
    }

    /// <summary>
    /// Sends one of eight studio actions, limited to 6 MiB of UTF-8 JSON. A request without a
    /// string "action" throws from GetProperty or GetString before the whitelist check.
    /// </summary>
    public async Task<JsonElement> StudioAsync(
        JsonElement request, CancellationToken ct)
    {
        var action = request.GetProperty("action").GetString();
        if (action is not ("catalog" or "enroll" or "render" or "submit"
            or "base" or "open" or "save" or "check"))
        {
            throw new InvalidDataException("Action de l’atelier inconnue.");
        }
        if (Encoding.UTF8.GetByteCount(request.GetRawText()) > 6 * 1024 * 1024)
            throw new InvalidDataException("Projet trop volumineux.");
        using var response = await http.PostAsJsonAsync(
            new Uri(apiOrigin, "launcher-api/studio"), request, ct);
        if (!response.IsSuccessStatusCode)
        {
            // For 5xx the store error mapping runs, and it always throws because the response is
            // not successful. Only 4xx statuses reach the code below.
            if ((int)response.StatusCode >= 500)
                await EnsureStoreSuccess(response, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized) EnsureSuccess(response);
            // The server's "error" text replaces this message only if it is a string of 1 to 499
            // characters.
            string message = "L’atelier serveur est indisponible. Votre projet local est conservé.";
            try
            {
                using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                if (error.RootElement.TryGetProperty("error", out var value)
                    && value.ValueKind == JsonValueKind.String
                    && value.GetString() is { Length: > 0 and < 500 } serverMessage)
                    message = serverMessage;
            }
            catch (JsonException) { }
            throw new InvalidDataException(message);
        }
        using var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return data.RootElement.Clone();
    }

    /// <summary>
    /// Maps the status code to a fixed French message and throws HttpRequestException carrying the
    /// status. The error-reference header, when present, goes into Data. Success returns without
    /// reading anything.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        string message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Session expirée. Reconnectez-vous.",
            HttpStatusCode.Forbidden => "Votre compte ne dispose pas de cet accès.",
            HttpStatusCode.Conflict => "La version de TELVINIA a changé. Actualisez le catalogue.",
            HttpStatusCode.UpgradeRequired =>
                "Mettez à jour l’application pour utiliser cette fonction en ligne. " +
                "Le reste de l’application reste disponible.",
            HttpStatusCode.TooManyRequests =>
                "Trop de demandes en peu de temps. Patientez un instant puis réessayez.",
            _ => "Le service ZenviRix est momentanément indisponible. Réessayez dans un instant.",
        };
        var error = new HttpRequestException(message, null, response.StatusCode);
        error.Data["PublicMessage"] = message;
        if (response.Headers.TryGetValues("X-Welvavel-Error-Reference", out var references))
            error.Data["PublicReference"] = references.FirstOrDefault();
        throw error;
    }

    /// <summary>
    /// Without userId this lists users. With userId it sets seats for one application. Seats must
    /// be 1 to 10, and simultaneous, when given, must be 1 to seats × 2; for example, 3 seats allow
    /// up to 6. A null simultaneous passes, because lifted comparisons with null are false.
    /// </summary>
    public async Task<JsonElement> AdminUsersAsync(
        CancellationToken ct,
        long? userId = null,
        string? applicationId = null,
        int seats = 0,
        int? simultaneous = null)
    {
        if (userId != null
            && (userId < 1 || !ApplicationLicenseValidation.Known(applicationId)
                || seats is < 1 or > 10
                || simultaneous < 1 || simultaneous > seats * 2))
        {
            throw new InvalidDataException(
                "Ce nombre de licences n’est pas autorisé (1 à 10 licences, 2 ordinateurs par licence).");
        }
        string route = userId == null
            ? "launcher-api/admin/users"
            : "launcher-api/admin/users/seats";
        object payload = userId == null
            ? new { }
            : new { userId, applicationId, seats, simultaneous };
        using var response = await http.PostAsJsonAsync(new Uri(apiOrigin, route), payload, ct);
        await EnsureStoreSuccess(response, ct);
        string body = await response.Content.ReadAsStringAsync(ct);
        // The body is limited to 2,000,000 characters and must hold a "users" array of at most 300
        // entries. The whole root is returned as a detached clone.
        if (body.Length > 2_000_000) throw new InvalidDataException("Registre trop volumineux.");
        using var data = JsonDocument.Parse(body);
        if (!data.RootElement.TryGetProperty("users", out var list)
            || list.ValueKind != JsonValueKind.Array
            || list.GetArrayLength() > 300)
        {
            throw new InvalidDataException("Registre des comptes invalide.");
        }
        return data.RootElement.Clone();
    }

    /// <summary>
    /// Unpadded base64url encoding. 32 bytes give 44 base64 characters ending in one '='; that is
    /// trimmed to 43, and '+' and '/' become '-' and '_'.
    /// </summary>
    private static string Base64(byte[] value) => Convert.ToBase64String(value)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Disposing the client also disposes the handler passed to the constructor, since HttpClient
    /// owns it by default.
    /// </summary>
    public void Dispose() => http.Dispose();

    public static readonly Uri Origin = new("https://zenvirix.com/");

    public static readonly Uri DeveloperOrigin =
        new("https://developer-preview.example/");

    /// <summary>
    /// Shape of the remember-session reply. Only the expiry timestamp is read from it.
    /// </summary>
    private sealed record RememberResult(long ExpiresAt);

    /// <summary>
    /// Web defaults use camelCase, case-insensitive property names for every typed read in this
    /// class.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shared path for password and MFA login. It always targets Origin with no old token, and adds
    /// the launcher marker header to this request only. Failures go through EnsureStoreSuccess as a
    /// credential request, so a 401 keeps its login-specific message.
    /// </summary>
    private async Task<AccountLoginResult> AccountLoginAsync(
        string route, object payload, CancellationToken ct)
    {
        apiOrigin = Origin;
        http.DefaultRequestHeaders.Authorization = null;
        using var request = new HttpRequestMessage(HttpMethod.Post,
            new Uri(Origin, route)) { Content = JsonContent.Create(payload) };
        request.Headers.Add("X-Welvavel-Launcher", "1");
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) await EnsureStoreSuccess(response, ct, true);
        var result = await response.Content.ReadFromJsonAsync<AccountLoginResult>(Json, ct)
            ?? throw new InvalidDataException("Connexion indisponible.");
        // When MFA is required, the reply must carry a 64-hex-digit challenge and no token, and no
        // Authorization header is set yet. Otherwise the token must be 64 hex digits and becomes
        // the bearer header for later calls.
        if (result.MfaRequired)
        {
            string? challenge = result.Challenge;
            if (challenge is not { Length: 64 }
                || !challenge.All(char.IsAsciiHexDigit)
                || result.AccessToken != null)
                throw new InvalidDataException("Connexion indisponible.");
        }
        else
        {
            string? token = result.AccessToken;
            if (token is not { Length: 64 } || !token.All(char.IsAsciiHexDigit))
                throw new InvalidDataException("Connexion indisponible.");
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
        }
        return result;
    }

    /// <summary>
    /// Checks lengths locally before sending: email 3 to 190 characters, password 1 to 1024. The
    /// returned result may still require an MFA step through SignInMfaAsync.
    /// </summary>
    public Task<AccountLoginResult> SignInPasswordAsync(
        string email, string password, CancellationToken ct)
    {
        if (email.Length is < 3 or > 190
            || password.Length is < 1 or > 1024)
            throw new InvalidDataException("Vérifiez votre e-mail et votre mot de passe.");
        return AccountLoginAsync("launcher-api/account/login",
            new { email, password }, ct);
    }

    /// <summary>
    /// The challenge must be the 64-hex-digit value from a previous MFA-required result, and the
    /// code must be 1 to 20 characters.
    /// </summary>
    public Task<AccountLoginResult> SignInMfaAsync(
        string challenge, string code, CancellationToken ct)
    {
        if (challenge.Length != 64 || !challenge.All(char.IsAsciiHexDigit)
            || code.Length is < 1 or > 20)
            throw new InvalidDataException("Vérifiez votre code de connexion.");
        return AccountLoginAsync("launcher-api/account/mfa",
            new { challenge, code }, ct);
    }

    /// <summary>
    /// Asks the server to extend the current session and packages the current bearer token with the
    /// returned expiry. Developer sessions are refused with InvalidOperationException, and saved
    /// sessions are always marked non-developer. SavedLauncherSession.Valid decides whether the
    /// result is usable.
    /// </summary>
    public async Task<SavedLauncherSession> RememberAsync(CancellationToken ct)
    {
        if (DeveloperSession) throw new InvalidOperationException();
        using var response = await http.PostAsync(
            new Uri(apiOrigin, "launcher-api/session/remember"), null, ct);
        await EnsureStoreSuccess(response, ct);
        var result = await response.Content.ReadFromJsonAsync<RememberResult>(Json, ct)
            ?? throw new InvalidDataException("Connexion indisponible.");
        var session = new SavedLauncherSession(
            http.DefaultRequestHeaders.Authorization?.Parameter ?? "",
            false, result.ExpiresAt);
        if (!session.Valid) throw new InvalidDataException("Connexion indisponible.");
        return session;
    }

    /// <summary>
    /// Reinstates a saved session. The origin comes from its Developer flag, the token is
    /// installed, and the heartbeat both checks the token and reloads the account.
    /// </summary>
    public async Task<LauncherAccount> RestoreAsync(
        SavedLauncherSession saved, CancellationToken ct)
    {
        if (!saved.Valid) throw new InvalidDataException("Session expirée.");
        apiOrigin = saved.Developer ? DeveloperOrigin : Origin;
        http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", saved.Token);
        return await HeartbeatAsync(ct);
    }

}
