using System;

namespace Telvinia.Core;

/// <summary>
/// Observation ressource du serveur. Valeurs nullables : la collecte n’est
/// jamais fabriquée.
/// </summary>
public sealed record ObservabilitySnapshot(
    DateTimeOffset At,
    HostLoad? Load,
    SwapUsage? Swap,
    TcpStates? Tcp,
    SocketSummary? Sockets,
    FileHandles? Files,
    WebServerStatus? WebServer,
    double? RequestsPerSecond,
    ProbeResult[] Probes);

/// <summary>Rendu public du moniteur d’observabilité.</summary>
public sealed record ObservabilityReport(
    DateTimeOffset ServerTime,
    ObservabilitySnapshot? Latest,
    ObservabilityPoint[] Points,
    ProbeResult[] ProbeHistory,
    MeasureState[] Coverage);
