/*
 * Immutable records with value equality that carry store and licensing data: per-site modules with
 * ownership and device counts, license leases, store URLs, activated devices and studio access.
 */
namespace RaltaRel.Launcher.Core;

public sealed record StoreModule(
    string SiteId,
    string SiteName,
    string? ModuleId,
    string Name,
    string Description,
    string PriceLabel,
    bool Owned,
    bool Enabled,
    int DeviceCount,
    int DeviceLimit);

public sealed record LicenseLease(string LicenseKey, long ValidUntil, int DeviceLimit, int DeviceCount);

public sealed record StoreOpen(string Url, LicenseLease License);

public sealed record LicenseDevice(string DeviceId, long ActivatedAt, long LastSeen);

/// <summary>
/// Record equality compares the array by reference, so two instances holding equal devices in
/// different arrays are not equal.
/// </summary>
public sealed record LicenseDevices(LicenseDevice[] Devices);

public sealed record StudioAccess(bool Allowed, long ValidUntil);
