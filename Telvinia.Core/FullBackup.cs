/*
 * Immutable full-backup snapshot: id, creation time, completeness flag, nullable size counts, and
 * separate nullable verification times for database and site.
 */
namespace Telvinia.Core;

public sealed record FullBackupSnapshot(
    string Id,
    DateTimeOffset CreatedAt,
    bool Complete,
    long? Files,
    long? Bytes,
    DateTimeOffset? VerifiedAt,
    DateTimeOffset? DatabaseVerifiedAt = null,
    int? SqlTables = null,
    long? SqlRows = null,
    bool HasAppData = false,
    DateTimeOffset? SiteVerifiedAt = null);
