/*
 * Validates data from the store server before the launcher acts on it, and throws
 * InvalidDataException with a French message when a value falls outside the accepted shape.
 * Checkout and Open accept only absolute https URLs on one fixed host, with no user info and a
 * constrained path, and return the parsed Uri. Device and License only report whether a key
 * matches, while Module and Open throw.
 */
using System.Text.RegularExpressions;

namespace RaltaRel.Launcher.Core;

public sealed record AdminLicense(string LicenseId, long? OwnerId, long? SiteId, string ModuleId, int DeviceLimit,
    long? ExpiresAt, long? RevokedAt, LicenseDevice[] Devices);

public sealed record AdminLicenses(AdminLicense[] Licenses);

public static partial class StoreValidation
{
    /// <summary>
    /// Rejects any URL that is not on the Stripe checkout host at the default port with a path
    /// under /c/.
    /// </summary>
    public static Uri Checkout(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" ||
            uri.Host != "checkout.stripe.com" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/c/", StringComparison.Ordinal))
            throw new InvalidDataException("Le serveur n’a pas fourni une page de paiement Stripe valide.");
        return uri;
    }

    /// <summary>
    /// Exactly 64 lowercase hex characters; \A and \z anchor the whole string, so a trailing
    /// newline fails.
    /// </summary>
    [GeneratedRegex(@"\A[a-f0-9]{64}\z")]
    private static partial Regex DevicePattern();

    [GeneratedRegex(@"\A[a-f0-9]{128}\z")]
    private static partial Regex LicensePattern();

    [GeneratedRegex(@"\A[a-z][a-z0-9_]{1,39}\z")]
    private static partial Regex ModulePattern();

    [GeneratedRegex(@"\A[A-Za-z0-9_-]{1,40}\z")]
    private static partial Regex SitePattern();

    public static bool Device(string? value)
    {
        return value != null && DevicePattern().IsMatch(value);
    }

    public static bool License(string? value)
    {
        return value != null && LicensePattern().IsMatch(value);
    }

    public static void Module(StoreModule module)
    {
        // Null checks come before each regex or length test so nothing is dereferenced on null;
        // DeviceCount must lie between 0 and DeviceLimit, which itself is 1 to 20.
        if (module == null || module.SiteId == null || module.ModuleId == null ||
            !SitePattern().IsMatch(module.SiteId) || !ModulePattern().IsMatch(module.ModuleId) ||
            module.Name == null || module.Name.Length is <= 0 or > 160 || module.SiteName == null ||
            module.SiteName.Length is <= 0 or > 160 || module.Description == null || module.Description.Length > 1600 ||
            module.PriceLabel == null || module.PriceLabel.Length > 160 ||
            module.DeviceLimit < 1 || module.DeviceLimit > 20 ||
            module.DeviceCount < 0 || module.DeviceCount > module.DeviceLimit)
            throw new InvalidDataException("Catalogue de modules invalide.");
    }

    public static Uri Open(StoreOpen response, string siteId)
    {
        if (!Uri.TryCreate(response.Url, UriKind.Absolute, out Uri? uri) || uri.Scheme != "https" ||
            uri.Host != "modules.example" || uri.Port != 443 || uri.UserInfo.Length != 0 ||
            !Regex.IsMatch(uri.AbsolutePath, @"\A/app-[a-z0-9-]{1,48}\z") ||
            uri.Query != "?site=" + Uri.EscapeDataString(siteId))
            throw new InvalidDataException("Lien de module invalide.");
        LicenseLease? license = response.License;
        if (license != null)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The lease must expire within the next 95 seconds: with now 1000, ValidUntil 1001 to
            // 1095 passes, 1000 or 1096 fails.
            if (!License(license.LicenseKey) || license.ValidUntil <= now || license.ValidUntil > now + 95 ||
                license.DeviceLimit < 1 || license.DeviceLimit > 20 || license.DeviceCount < 1 ||
                license.DeviceCount > license.DeviceLimit)
                throw new InvalidDataException("Licence serveur invalide.");
        }

        return uri;
    }
}
