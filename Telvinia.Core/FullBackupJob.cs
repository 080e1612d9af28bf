/*
 * Immutable positional records that carry full-backup data: one job's progress and outcome, a
 * catalog that groups snapshots and jobs with repository size and limits, and a request holding
 * only an operation id.
 */
using System;

namespace Telvinia.Core;

/// <summary>
/// The progress counts and CompletedAt can be null, and the last four members default to null when
/// a caller leaves them out.
/// </summary>
public sealed record FullBackupJob(
    string Id,
    string Action,
    long ActorId,
    string RequestId,
    string Status,
    string Phase,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string SnapshotId,
    long? BytesDone,
    long? TotalBytes,
    long? FilesDone,
    long? TotalFiles,
    string Code,
    int? SqlTables = null,
    long? SqlRows = null,
    RecoveryPageCheck[] PageChecks = null,
    string[] SiteDiagnostics = null);

/// <summary>
/// The two check flags default to false when they are not passed.
/// </summary>
public sealed record FullBackupCatalog(
    bool Available,
    FullBackupSnapshot[] Snapshots,
    FullBackupJob[] Jobs,
    long RepositoryBytes,
    long LimitBytes,
    int LimitSnapshots,
    long FreeBytes,
    string Scope,
    bool DatabaseCheckAvailable = false,
    bool SiteCheckAvailable = false);

public sealed record FullBackupRequest(
    string OperationId);
