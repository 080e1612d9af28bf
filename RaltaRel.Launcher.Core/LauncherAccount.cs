/*
 * Immutable records hold what the launcher knows about a signed-in account: its applications, the
 * launcher release, optional modules, sites, licenses and themes, and flags for updates and admin
 * rights.
 */
namespace RaltaRel.Launcher.Core;

public sealed record ModuleRelease(string Version, string FileName, string Sha256, long Size, string DownloadUrl);

public sealed record EditableTheme(string SiteId, string ThemeKey, string Name, string SiteName, string EditUrl);

public sealed record SiteSummary(string SiteId, string Name, string Domain, string OpenUrl, string EditUrl, bool CanEdit);

/// <summary>
/// Optional arrays default to null, not empty, so callers must treat null as none.
/// </summary>
public sealed record LauncherAccount(
    string DisplayName,
    string[] Applications,
    ModuleRelease LauncherRelease,
    StoreModule[]? Modules = null,
    bool LicensingAvailable = false,
    bool IsDeveloper = false,
    SiteSummary[]? Sites = null,
    ApplicationOffer[]? ApplicationCatalog = null,
    ApplicationLicense[]? ApplicationLicenses = null,
    EditableTheme[]? EditableThemes = null,
    bool RootAccess = false,
    bool IsOwner = false,
    bool UpdateRequired = false,
    string? LatestVersion = null,
    bool AiStudio = false)
{
    /// <summary>
    /// Only IsDeveloper or RootAccess grants this; IsOwner alone does not.
    /// </summary>
    public bool CanAdminister => IsDeveloper || RootAccess;
}

public sealed record ModuleAuthorization(string AccessToken);
