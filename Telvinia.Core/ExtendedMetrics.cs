/*
 * Parses raw Linux probe text into counters and volume rows. Network and DiskIo produce cumulative
 * byte totals, and Rates turns two such snapshots taken some seconds apart into per-second rates.
 * Lines that do not parse are skipped rather than failing.
 */
using System.Globalization;

namespace Telvinia.Core;

public static class ExtendedMetrics
{
    private static string[] Fields(string s) =>
        s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    public static ByteCounters? Network(string dev, string routes)
    {
        // Picks the default route (destination 00000000), excluding loopback, with the lowest
        // metric; an unparseable metric sorts last.
        var route = routes.Split('\n').Select(Fields).Where(
            p => p.Length >= 8 && p[1] == "00000000" && p[0] != "lo")
            .OrderBy(p => int.TryParse(p[6], out int m) ? m : int.MaxValue).FirstOrDefault();
        if (route is null)
        {
            return null;
        }

        foreach (string line in dev.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon < 0 || line[..colon].Trim() != route[0])
            {
                continue;
            }
            // After the interface name, field 0 is received bytes and field 8 is transmitted
            // bytes.
            string[] vals = Fields(line[(colon + 1)..]);
            if (vals.Length >= 16 && ulong.TryParse(vals[0], out ulong rx) &&
                ulong.TryParse(vals[8], out ulong tx))
            {
                return new(route[0], rx, tx);
            }
        }
        return null;
    }

    public static ByteCounters? DiskIo(string stats, string devices)
    {
        // Only whole disks count, so partitions are not summed a second time.
        var wanted = devices.Split('\n').Select(Fields)
            .Where(p => p.Length >= 2 && p[1] == "disk").Select(p => p[0])
            .ToHashSet(StringComparer.Ordinal);
        if (wanted.Count == 0)
        {
            return null;
        }
        ulong read = 0, write = 0;
        var names = new List<string>();
        foreach (string line in stats.Split('\n'))
        {
            string[] p = Fields(line);
            // Diskstats fields 5 and 9 are sectors read and written, taken as 512 bytes each, so
            // 2048 sectors give 1048576 bytes.
            if (p.Length > 10 && wanted.Contains(p[2]) &&
                ulong.TryParse(p[5], out ulong r) && ulong.TryParse(p[9], out ulong w))
            {
                read += r * 512;
                write += w * 512;
                names.Add(p[2]);
            }
        }
        return names.Count == 0
            ? null
            : new(string.Join(",", names.Order()), read, write);
    }

    public static IReadOnlyList<VolumeRow> Volumes(string raw)
    {
        var rows = new List<VolumeRow>();
        foreach (string line in raw.Split('\n'))
        {
            string[] p = Fields(line);
            if (p.Length >= 6 &&
                double.TryParse(p[1], CultureInfo.InvariantCulture,
                    out double blocks) &&
                double.TryParse(p[2], CultureInfo.InvariantCulture,
                    out double used) &&
                double.TryParse(p[4].TrimEnd('%'),
                    CultureInfo.InvariantCulture, out double percent))
            {
                // df -P sizes are in KiB, so dividing by 1048576 gives GiB; mount points
                // containing spaces are rejoined from field 5 onward, and the header line fails to
                // parse.
                rows.Add(new(string.Join(" ", p.Skip(5)), p[0], used / 1048576, blocks / 1048576, percent));
            }
        }
        return rows;
    }

    /// <summary>
    /// A scope change, a non-positive interval or any counter going down gives (null, null) instead
    /// of a negative rate.
    /// </summary>
    public static (double? Read, double? Write) Rates(
        ByteCounters? before, ByteCounters? now, double seconds) =>
        before is null || now is null || before.Scope != now.Scope || seconds <= 0 ||
        now.Read < before.Read || now.Write < before.Write
            ? (null, null)
            : ((now.Read - before.Read) / seconds, (now.Write - before.Write) / seconds);
}
