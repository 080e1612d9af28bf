/*
 * Immutable records describing one service's state, timestamped evidence messages, and a detail
 * view that pairs an inspection with log entries and their scope.
 */
namespace Telvinia.Core;
/// <summary>
/// Record equality compares AllowedActions by array reference, not by its contents.
/// </summary>
public sealed record ServiceInspection(
  string Name,
  string Description,
  string LoadState,
  string ActiveState,
  string SubState,
  string UnitFileState,
  long MainPid,
  long? MemoryBytes,
  double? CpuSeconds,
  int Restarts,
  string Result,
  int ExitStatus,
  string FragmentPath,
  string ActiveSince,
  string InvocationId,
  bool CanReload,
  bool NeedsReload,
  DateTimeOffset At,
  string[] AllowedActions);

public sealed record ServiceEvidence(DateTimeOffset At, string Source, string Message, string RequestId = null);

public sealed record ServiceDetail(
  ServiceInspection Service,
  LogEntry[] Logs,
  string LogScope);
