using System;

namespace Telvinia.Core;

/// <summary>Counters parsed from an nginx-family <c>stub_status</c> endpoint.</summary>
public sealed record WebServerStatus(
    int Active,
    int Reading,
    int Writing,
    int Waiting,
    ulong Accepts,
    ulong Handled,
    ulong Requests);

/// <summary>One rung of the drill-down probe ladder.</summary>
/// <remarks>Absent values mean the sample didn't reach that rung — DNS failed,
/// TCP timed out, the cert didn't validate. Latency rungs are null rather than
/// zero in those cases so a dashboard can tell "measured 0ms" from "not measured".</remarks>
public sealed record ProbeResult(
    string Target,
    DateTimeOffset At,
    double? DnsMs,
    double? TcpMs,
    double? TlsMs,
    double? TtfbMs,
    double? TotalMs,
    int? Status,
    string? TlsProtocol,
    DateTimeOffset? CertificateNotAfter,
    string? CertificateSubject,
    string? CertificateIssuer,
    bool? CertificateValid,
    string? Error);

/// <summary>One shared-axis observability point: host load and connection
/// pressure at the same instant as a probe, so a latency spike can be read
/// against what the box and the stack were doing.</summary>
public sealed record ObservabilityPoint(
    DateTimeOffset At,
    double? Load1,
    int? TcpEstablished,
    int? WebEstablished,
    double? RequestsPerSecond,
    int? WebActive);

/// <summary>
/// "We don't know" is a distinct state from "mostly fine" or "80% CPU" — each
/// metric row carries whether it was actually measured and, if not, why, so the
/// dashboard never implies data exists where none could be collected.
/// </summary>
public sealed record MeasureState(
    string Key,
    string Label,
    bool Measured,
    string Source,
    string? Reason = null);
