/*
 * Records for monitoring history: sampled points with optional metrics, alerts with lifecycle
 * timestamps, and an envelope bundling both.
 */
namespace Telvinia.Core;

public sealed record MonitorPoint(
    DateTimeOffset At,
    double? Cpu,
    double? Memory,
    double? Disk,
    double? NetworkIn,
    double? NetworkOut,
    double? DiskRead,
    double? DiskWrite);

public sealed record MonitorAlert(
    string Id,
    string Metric,
    string Severity,
    string Title,
    string Explanation,
    string Advice,
    DateTimeOffset OpenedAt,
    DateTimeOffset LastSeen,
    DateTimeOffset? ResolvedAt = null,
    DateTimeOffset? AcknowledgedAt = null,
    long? AcknowledgedBy = null)
{
    /// <summary>
    /// Resolution outranks acknowledgement, so an acknowledged alert that later resolves reads as
    /// resolved.
    /// </summary>
    public string State => ResolvedAt is not null ? "Résolue" : AcknowledgedAt is not null ? "Prise en compte" : "Active";
}

public sealed record MonitorHistory(
    DateTimeOffset ServerTime,
    int ResolutionSeconds,
    bool PersistenceAvailable,
    MonitorPoint[] Points,
    MonitorAlert[] Alerts);
