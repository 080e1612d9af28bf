/*
 * Parses one raw system dump, split into sections by a separator line, into a MetricSnapshot.
 * Sections 0–6 are required: CPU counters, memory lines, disk table, two free-text sections,
 * processes and services. Sections 7–11 optionally add network, disk I/O and volumes. CPU is kept
 * as raw counters, and CpuPercent turns two successive samples into a percentage.
 */
using System.Globalization;

namespace Telvinia.Core;

public static class MetricsParser
{
    public static MetricSnapshot Parse(string raw, DateTimeOffset at)
    {
        // The separator needs a bare \n on both sides, so a dump with \r\n line endings yields one
        // section and is rejected.
        var sections = raw.Split("\n@@TELVINIA@@\n");
        if (sections.Length < 7) throw new FormatException("Collecte système incomplète.");
        CpuCounter? cpu = null;
        var cpuValues = sections[0].Split('\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (cpuValues.Length >= 6 && cpuValues[0] == "cpu")
        {
            // Up to eight counters are summed into Total, and Idle adds the fourth and fifth. For
            // example, 'cpu 10 0 5 80 5' gives Total 100 and Idle 85. A non-numeric field throws.
            var v = cpuValues.Skip(1).Take(8).Select(x => ulong.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            cpu = new CpuCounter(v.Aggregate(0UL, (a, b) => a + b), v[3] + (v.Length > 4 ? v[4] : 0));
        }
        var memory = new Dictionary<string, double>();
        foreach (var line in sections[1].Split('\n'))
        {
            var parts = line.Split([' ', ':'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && double.TryParse(parts[1], CultureInfo.InvariantCulture, out var value)) memory[parts[0]] = value;
        }
        double? ram = null, usedMemoryGiB = null;
        if (memory.TryGetValue("MemTotal", out var total) && total > 0 && memory.TryGetValue("MemAvailable", out var available))
        {
            ram = (total - available) / total * 100;
            // Values are treated as KiB. For example, MemTotal 8388608 and MemAvailable 2097152
            // give 75 % and 6 GiB.
            usedMemoryGiB = (total - available) / 1048576;
        }
        double? disk = null;
        // Only the last non-empty line counts, and its fifth column without the % sign becomes the
        // disk percentage.
        var diskLine = sections[2].Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (diskLine is not null)
        {
            var d = diskLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (d.Length >= 5 && double.TryParse(d[4].TrimEnd('%'), CultureInfo.InvariantCulture, out var v)) disk = v;
        }
        var processes = new List<ProcessRow>();
        foreach (var line in sections[5].Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 5) processes.Add(new ProcessRow(
                p[0], p[1], p[2], p[3] + " %",
                double.TryParse(p[4], CultureInfo.InvariantCulture, out var kib) ? $"{kib / 1024:F1} Mio" : "—"));
        }
        var services = new List<ServiceRow>();
        foreach (var line in sections[6].Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split is capped at five pieces so the fifth keeps the rest of the line as the
            // description.
            var p = line.TrimStart('●', ' ').Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 4 && p[0].EndsWith(".service", StringComparison.Ordinal))
                services.Add(new ServiceRow(p[0], p[2] + " / " + p[3], p.Length == 5 ? p[4] : ""));
        }
        var snapshot = new MetricSnapshot(at, cpu, ram, usedMemoryGiB, disk, sections[3].Trim(), sections[4].Trim(), processes, services);
        if (sections.Length >= 12)
        {
            snapshot = snapshot with
            {
                Network = ExtendedMetrics.Network(sections[7], sections[8]),
                DiskIo = ExtendedMetrics.DiskIo(sections[9], sections[10]),
                Volumes = ExtendedMetrics.Volumes(sections[11])
            };
        }
        return snapshot;
    }

    public static double? CpuPercent(CpuCounter? previous, CpuCounter? current)
    {
        if (previous is null || current is null || current.Total <= previous.Total || current.Idle < previous.Idle) return null;
        var totalDelta = current.Total - previous.Total;
        var idleDelta = current.Idle - previous.Idle;
        // For example, Total going from 100 to 200 and Idle from 85 to 165 gives 100 × (100 − 80)
        // / 100 = 20 %.
        return idleDelta <= totalDelta ? 100d * (totalDelta - idleDelta) / totalDelta : null;
    }
}
