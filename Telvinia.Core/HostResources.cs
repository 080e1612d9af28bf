/*
 * Immutable records that carry host readings: load averages with task and CPU counts, swap use,
 * TCP states, socket counts, and file handles allocated against their maximum.
 */
namespace Telvinia.Core;

public sealed record HostLoad(double Load1, double Load5, double Load15, int Running, int Tasks, int Cpus);

public sealed record SwapUsage(double TotalGiB, double UsedGiB, double? Percent);

public sealed record TcpStates(int Established, int TimeWait, int CloseWait, int Listen, int SynReceived, int Other, int WebEstablished, int Total);

public sealed record SocketSummary(int? TcpInUse, int? TcpOrphan, int? TcpTimeWait, int? UdpInUse, int? SocketsUsed);

public sealed record FileHandles(long Allocated, long Max);
