namespace Telvinia.Core;

/// <summary>Une entrée du journal systemd ; Priority suit les niveaux syslog (0 à 7).</summary>
public sealed record LogEntry(DateTimeOffset At, int Priority, string Unit, string Message);
