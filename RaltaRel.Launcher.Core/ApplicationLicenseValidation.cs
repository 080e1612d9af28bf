/*
 * Static checks throw InvalidDataException with a French message when an application offer,
 * license or lease breaks fixed rules; a passing lease is returned as given. Offer and License
 * first require one of the two Known application ids.
 */
using System.IO;

namespace RaltaRel.Launcher.Core;

public static class ApplicationLicenseValidation
{
    public static bool Known(string application) => application is "telvinia" or "theme-studio";

    public static void Offer(string application, string name, string description, int price, string currency, int limit)
    {
        // Only a free EUR offer with limit two passes, and its name must hold 1 to 160 characters.
        if (!Known(application) || name == null || name.Length is < 1 or > 160 || description == null || description.Length > 1600 || price != 0 || currency != "EUR" || limit != 2)
            throw new InvalidDataException("L’offre de cette application n’est pas disponible.");
    }

    public static void License(ApplicationLicense license)
    {
        if (license == null || !Known(license.ApplicationId) || !StoreValidation.Device(license.LicenseId)
            || license.Name == null || license.Name.Length is < 1 or > 160
            || license.Status is not ("active" or "expired" or "revoked")
            || license.Seats is < 1 or > 10 || license.DeviceLimit != license.Seats * 2 || license.Simultaneous < 0 || license.Simultaneous > license.DeviceLimit
            || license.DeviceCount < 0 || license.DeviceCount > license.DeviceLimit || license.CreatedAt <= 0)
            throw new InvalidDataException("La licence de l’application est invalide.");
    }

    public static ApplicationLease Lease(ApplicationLease lease, string application)
    {
        var now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A lease must expire after now but at most 95 seconds ahead; at now 1000, ValidUntil 1001
        // to 1095 passes.
        if (lease == null || lease.ApplicationId != application || lease.ValidUntil <= now || lease.ValidUntil > now + 95)
            throw new InvalidDataException("La validation de cet ordinateur est expirée.");
        return lease;
    }
}
