/*
 * Builds and checks a client release permission: For records whether a client version exactly
 * matches the published release, and ValidFor re-checks a received record against the expected
 * fields and a two-minute clock window in either direction.
 */
using System.Text.RegularExpressions;

namespace Telvinia.Core;

public sealed record ClientReleasePermission(
    int Protocol,
    string PackageId,
    string ClientVersion,
    string LatestVersion,
    bool Allowed,
    DateTimeOffset CheckedAt,
    int ValidForSeconds = 90)
{
    public const string ApplicationId = "RaltaRel.TELVINIA";

    /// <summary>
    /// Null or over 70 characters fails before the regex runs; accepts forms like 1.2.3 or
    /// 1.2.3-preview.4, and \z rejects a trailing newline.
    /// </summary>
    public static bool ValidVersion(string? version) => version is {Length: <= 70}
        && Regex.IsMatch(
            version,
            @"\A\d{1,5}\.\d{1,5}\.\d{1,5}(?:-preview\.\d{1,8})?\z",
            RegexOptions.CultureInvariant);

    public static ClientReleasePermission For(string version, string latest, DateTimeOffset now)
    {
        if (!ValidVersion(latest))
        {
            throw new ArgumentException("Invalid published release");
        }

        // Comparison is an exact string match, so client 1.2.3 against latest 1.2.4 yields Allowed
        // false rather than an exception.
        return new(
            Protocol: 1,
            PackageId: ApplicationId,
            ClientVersion: version,
            LatestVersion: latest,
            Allowed: ValidVersion(version) && version == latest,
            CheckedAt: now);
    }

    public bool ValidFor(string version, DateTimeOffset now) =>
        Protocol == 1
        && PackageId == ApplicationId
        && ClientVersion == version
        && ValidVersion(version)
        && ValidVersion(LatestVersion)
        && Allowed == (version == LatestVersion)
        && ValidForSeconds is >= 15 and <= 120
        && (now - CheckedAt).Duration() < TimeSpan.FromMinutes(2);
}
