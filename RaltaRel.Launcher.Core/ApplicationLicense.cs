/*
 * Immutable records carry application license data: licenses, license lists, orders priced in
 * cents, activated devices, license details with key and devices, and short-lived leases.
 */
namespace RaltaRel.Launcher.Core;

/// <summary>
/// Validation requires DeviceLimit to equal Seats times two, so the default single seat allows two
/// devices.
/// </summary>
public sealed record ApplicationLicense(
    string LicenseId,
    string ApplicationId,
    string Name,
    long CreatedAt,
    long? ExpiresAt,
    string Status,
    int DeviceLimit,
    int DeviceCount,
    bool OrderRecorded = false,
    int Seats = 1,
    int Simultaneous = 0);

public sealed record ApplicationLicenseList(ApplicationLicense[] Licenses);

public sealed record ApplicationOrder(ApplicationLicense License, int TotalCents, string Currency);

public sealed record ApplicationDevice(string DeviceId, string Name, long ActivatedAt, long LastSeen);

public sealed record ApplicationLicenseDetails(ApplicationLicense License, string LicenseKey, ApplicationDevice[] Devices);

public sealed record ApplicationLease(string ApplicationId, long ValidUntil);
