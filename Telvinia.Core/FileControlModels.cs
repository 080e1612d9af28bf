/*
 * Immutable records for listing file versions with storage usage against byte and count limits,
 * requesting file changes, and reporting recovery page checks.
 */
namespace Telvinia.Core;

public sealed record FileVersionCatalog(
    FileVersion[] Items,
    long UsedBytes,
    long LimitBytes,
    int LimitCount);
public sealed record FileChange(
    string Path,
    string ExpectedSha256 = "",
    string Id = "");
/// <summary>
/// Passed is stored as supplied; this record does not derive it from Expected and Status.
/// </summary>
public sealed record RecoveryPageCheck(
    string Path,
    int Expected,
    int Status,
    bool Passed,
    string Code,
    long Bytes,
    int DurationMs);
