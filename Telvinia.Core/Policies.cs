using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvinia.Core;

/// <summary>
/// A record with properties <c>Scope</c>, <c>Read</c> and <c>Write</c>.
/// </summary>
public sealed record ByteCounters(
    string Scope,
    ulong Read,
    ulong Write);

/// <summary>
/// A record with properties <c>Mount</c>, <c>Device</c>, <c>UsedGiB</c>, <c>TotalGiB</c> and <c>Percent</c>.
/// </summary>
public sealed record VolumeRow(
    string Mount,
    string Device,
    double UsedGiB,
    double TotalGiB,
    double Percent);

/// <summary>
/// <c>Volumes</c> is a read-only list of <c>VolumeRow</c> (empty when none is mounted).
/// </summary>
public sealed record MetricSnapshot(
    DateTimeOffset At,
    CpuCounter Cpu,
    double? MemoryPercent,
    double? MemoryUsedGiB,
    double? DiskPercent,
    string Platform,
    string Uptime,
    IReadOnlyList<ProcessRow> Processes,
    IReadOnlyList<ServiceRow> Services)
{
    /// <summary>
    /// Gets network byte totals across the whole host.
    /// </summary>
    public ByteCounters Network { get; init; }

    /// <summary>
    /// Gets disk I/O totals aggregated across the whole host.
    /// </summary>
    public ByteCounters DiskIo { get; init; }

    /// <summary>
    /// Gets the mounted volumes together with their usage.
    /// </summary>
    public IReadOnlyList<VolumeRow> Volumes { get; init; } = [];
}

public sealed record Diagnostic(
    string Severity,
    string Title,
    string Endpoint,
    string Explanation,
    string Evidence,
    string Recommendation,
    string RequestId,
    DateTimeOffset At);

/// <summary>
/// Provide defensive input checks and secret redaction.
/// </summary>
public static partial class Policies
{
    /// <summary>
    /// <para>
    /// Compare the host key presented by a server against the one provided
    /// out of band.
    /// </para>
    /// <para>
    /// The comparison is constant time so a caller cannot infer how much of
    /// the expected fingerprint was matched from how long the check takes.
    /// </para>
    /// </summary>
    /// <param name="key">
    /// The raw host key to fingerprint.
    /// </param>
    /// <param name="expected">
    /// The expected fingerprint in <c>SHA256:&lt;Base64&gt;</c> form.
    /// </param>
    /// <returns>
    /// <see langword="true"/> when the fingerprint of <paramref name="key"/>
    /// equals <paramref name="expected"/>; otherwise, <see langword="false"/>.
    /// </returns>
    public static bool HostKeyMatches(byte[] key, string expected)
    {
        // A 32-byte hash is 44 Base64 characters. Trimming the single '=' leaves 43, so the
        // expected text must also omit the padding.
        var actual = "SHA256:" + Convert
            .ToBase64String(SHA256.HashData(key))
            .TrimEnd('=');

        // Byte comparison: case, prefix and padding must match exactly, and a length difference
        // fails.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(actual),
            Encoding.UTF8.GetBytes(expected));
    }

    /// <summary>
    /// 1 to 63 characters: lowercase letters, digits and hyphens, not starting with a hyphen. \z
    /// rather than $ rejects a trailing newline, which $ would let through.
    /// </summary>
    [GeneratedRegex(
        "^[a-z0-9][a-z0-9-]{0,62}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SiteRegex();

    /// <summary>
    /// \z rather than $ so that a name followed by a newline fails the match.
    /// </summary>
    [GeneratedRegex(
        @"^[a-zA-Z0-9_.@-]+\.service\z", RegexOptions.CultureInvariant)]
    private static partial Regex ServiceRegex();

    public static string Site(string value)
        => SiteRegex().IsMatch(value)
            ? value
            : throw new ArgumentException("Identifiant de site invalide.");

    /// <summary>
    /// The pattern's character class allows a leading hyphen, so that case is refused separately
    /// here.
    /// </summary>
    public static string Service(string value)
        => ServiceRegex().IsMatch(value) && !value.StartsWith('-')
            ? value
            : throw new ArgumentException("Service invalide.");

    /// <summary>
    /// Accept only HTTPS endpoints without embedded credentials, query
    /// strings or fragments so secrets cannot leak through the URL.
    /// </summary>
    public static Uri Endpoint(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0
            || uri.Query.Length > 0
            || uri.Fragment.Length > 0)
        {
            throw new ArgumentException(
                "Utilisez une URL HTTPS sans identifiants, " +
                "paramètres ni fragment.");
        }

        return uri;
    }

    /// <summary>
    /// Mask common secret shapes before text is shown or exported.
    /// </summary>
    public static string Redact(string value)
    {
        // Never show Bearer credentials.
        value = Regex.Replace(
            value,
            @"(?i)(bearer\s+)[^\s,;]+",
            "$1[masqué]");

        // Never show an Authorization header in transcripts.
        value = Regex.Replace(
            value,
            @"(?i)(authorization\s*[:=]\s*)[^\r\n]+",
            "$1[masqué]");

        // Never show Cookie/Set-Cookie header values in transcripts.
        value = Regex.Replace(
            value,
            @"(?im)^((?:set-)?cookie\s*[:=]\s*)[^\r\n]+",
            "$1[masqué]");

        // Never show OAuth/API tokens or verifiers in URL parameters.
        value = Regex.Replace(
            value,
            @"(?i)([?&](?:code|state|code_verifier|code_challenge|"
            + @"access_token|refresh_token|api_key|password|token|"
            + @"session)=)[^&\s]+",
            "$1[masqué]");

        // Never show inline secret assignments.
        return Regex.Replace(
            value,
            @"(?i)((?:password|passwd|secret|token|api_key|cookie)\s*"
            + @"[:=]\s*)[^\s,;]+",
            "$1[masqué]");
    }
}
