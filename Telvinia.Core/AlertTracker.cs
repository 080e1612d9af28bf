/*
 * Turns a stream of monitor samples into threshold alerts for CPU, memory and disk, kept in one
 * list of about 500 entries. Observe tracks a streak of high readings per metric, then opens or
 * resolves alerts. Restore reloads the list, and Acknowledge marks one alert. Each change replaces
 * the stored record with a modified copy.
 */
namespace Telvinia.Core;

public sealed class AlertTracker
{
    private readonly List<MonitorAlert> alerts = [];
    /// <summary>
    /// Counts consecutive readings at or above 90 for each metric.
    /// </summary>
    private readonly Dictionary<string, int> consecutive = new();
    private DateTimeOffset? previous;

    public IReadOnlyList<MonitorAlert> Alerts => alerts;

    public void Restore(IEnumerable<MonitorAlert> saved)
    {
        alerts.Clear();
        // Open alerts sort first, then the newest, so open ones are kept ahead of resolved ones.
        // The 500 kept are then put back oldest first, which is the order Trim relies on.
        alerts.AddRange(saved
            .OrderBy(a => a.ResolvedAt.HasValue).ThenByDescending(a => a.OpenedAt)
            .Take(500)
            .OrderBy(a => a.OpenedAt));
    }

    public MonitorAlert[] Observe(MonitorPoint point)
    {
        // A gap of more than 25 seconds between samples ends every streak.
        if (previous.HasValue && (point.At - previous.Value).TotalSeconds > 25) consecutive.Clear();
        previous = point.At;
        var changes = new List<MonitorAlert>();
        void Evaluate(string metric, double? value, int required, string title, string explanation, string advice)
        {
            var open = alerts.LastOrDefault(by => by.Metric == metric && by.ResolvedAt is null);
            // A missing or non-finite reading ends the streak but leaves any open alert open.
            if (value is null || !double.IsFinite(value.Value))
            {
                consecutive.Remove(metric);
                return;
            }
            // Alerts open at 90 but close only below 85, so a reading of 87 resets the streak and
            // neither opens nor closes an alert.
            if (value < 85 && open is not null)
            {
                var resolved = open with { ResolvedAt = point.At, LastSeen = point.At };
                alerts[alerts.IndexOf(open)] = resolved;
                changes.Add(resolved);
            }
            if (value < 90) { consecutive.Remove(metric); return; }
            consecutive[metric] = consecutive.GetValueOrDefault(metric) + 1;
            // Example: cpu readings 91, 93, 95 give counts 1, 2, 3 and open an alert on the third.
            // Disk opens on one reading.
            if (open is not null || consecutive[metric] < required) return;
            var alert = new MonitorAlert(Guid.NewGuid().ToString("N"), metric, metric == "disk" ? "Critique" : "Attention", title, explanation, advice, point.At, point.At, null, null, null);
            alerts.Add(alert);
            changes.Add(alert);
            Trim();
        }
        Evaluate("cpu", point.Cpu, 3, "CPU élevé", "Le CPU atteint au moins 90 % sur trois mesures consécutives.", "Comparer les processus et leurs consommations ; corréler avec l’activité du site avant toute action.");
        Evaluate("memory", point.Memory, 3, "Mémoire élevée", "La mémoire utilisée atteint au moins 90 % sur trois mesures consécutives.", "Consulter les processus consommateurs et les journaux. Cette mesure ne prouve pas à elle seule une fuite mémoire.");
        Evaluate("disk", point.Disk, 1, "Disque racine presque plein", "Le volume racine atteint au moins 90 % d’utilisation.", "Vérifier les volumes et la rétention des journaux/sauvegardes. Ne pas supprimer de fichier sans en identifier le rôle.");
        return changes.ToArray();
    }

    public MonitorAlert? Acknowledge(string id, long actor, DateTimeOffset at)
    {
        var existing = alerts.FirstOrDefault(a => a.Id == id);
        // A repeated acknowledgement keeps the first time and actor.
        if (existing is null || actor <= 0) return null;
        if (existing.AcknowledgedAt.HasValue) return existing;
        var acknowledged = existing with { AcknowledgedAt = at, AcknowledgedBy = actor };
        alerts[alerts.IndexOf(existing)] = acknowledged;
        return acknowledged;
    }

    private void Trim()
    {
        // Removes the oldest resolved alerts first. If every alert is open, the list can stay
        // above 500.
        while (alerts.Count > 500)
        {
            var removable = alerts.FindIndex(a => a.ResolvedAt.HasValue);
            if (removable < 0) break;
            alerts.RemoveAt(removable);
        }
    }
}
