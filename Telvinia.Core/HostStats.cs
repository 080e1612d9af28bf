/*
 * Parses raw text from the kernel's /proc files (loadavg, meminfo, the TCP tables, sockstat,
 * file-nr) and from nginx stub_status into the project's records. Each parser returns null when a
 * required field is missing, malformed, negative or inconsistent. Most of them rely on two shared
 * helpers: Fields splits on whitespace, and Number reads a finite, non-negative double in
 * invariant culture. The parsers share no state, and Rate turns two successive counter readings
 * into a per-second value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Telvinia.Core;

/// <summary>
/// Analyse pure des sources <c>/proc</c> et <c>stub_status</c>. Elle ne touche
/// ni au disque ni au réseau et ne fabrique aucune valeur : les champs absents
/// ou aberrants donnent <c>null</c>, jamais un zéro rassurant.
/// La lecture des tables TCP est bornée en nombre de lignes.
/// </summary>
public static class HostStats
{
    private static string[] Fields(string s)
        => s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// NaN, infinities and negative values are rejected, so an aberrant field becomes null instead
    /// of a number.
    /// </summary>
    private static double? Number(string s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture,
            out double v) && double.IsFinite(v) && v >= 0 ? v : null;

    public static HostLoad? Load(string loadavg, int cpus)
    {
        string[] p = Fields(loadavg);
        // The expected shape is, for example, "0.52 0.41 0.30 2/345 6789", where the fourth field
        // "2/345" gives running = 2 and total = 345.
        if (p.Length < 4 || Number(p[0]) is not double one
            || Number(p[1]) is not double five
            || Number(p[2]) is not double fifteen) return null;
        string[] tasks = p[3].Split('/');
        return tasks.Length == 2
            && int.TryParse(tasks[0], out int running)
            && int.TryParse(tasks[1], out int total)
            ? new HostLoad(one, five, fifteen, running, total, Math.Max(1, cpus))
            : null;
    }

    public static SwapUsage? Swap(string meminfo)
    {
        double? total = null, free = null;
        foreach (string line in meminfo.Split('\n'))
        {
            // Splitting on both spaces and colons turns "SwapTotal:  2097152 kB" into
            // ["SwapTotal", "2097152", "kB"]; if a key appears twice, the later line wins.
            string[] p = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length < 2) continue;
            if (p[0] == "SwapTotal") total = Number(p[1]);
            else if (p[0] == "SwapFree") free = Number(p[1]);
        }
        // Free swap larger than total swap is inconsistent and yields null.
        if (total is null || free is null || free > total) return null;
        double used = total.Value - free.Value;
        // meminfo reports kB, so 2097152 kB / 1048576 = 2 GiB.
        const double kilobytesPerGiB = 1024 * 1024;
        return new SwapUsage(
            total.Value / kilobytesPerGiB,
            used / kilobytesPerGiB,
            total is > 0 ? used / total.Value * 100 : null);
    }

    public static TcpStates? Tcp(IEnumerable<string> lines,
        IReadOnlySet<int> webPorts, int maxLines = 500_000)
    {
        int listen = 0, est = 0, syn = 0, tw = 0, close = 0, closeWait = 0, webEstablished = 0;
        int parsed = 0, scanned = 0;
        foreach (string line in lines)
        {
            // Every line counts toward the cap, including the header and lines that are skipped.
            if (++scanned > maxLines) break;
            string[] p = Fields(line);
            // The column header fails the check because "sl" does not end with ':'; the state
            // column must be exactly two hex digits.
            if (p.Length < 4 || !p[0].EndsWith(':') || p[3].Length != 2
                || !int.TryParse(p[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                    out int state)) continue;
            parsed++;
            // States with no case here still count toward parsed but fill no bucket.
            switch (state)
            {
                case 0x01: // ESTABLISHED
                    est++;
                    // A local address such as "0100007F:0050" gives port 0x50 = 80.
                    if (LocalPort(p[1]) is int port && webPorts.Contains(port)) webEstablished++;
                    break;
                case 0x06: // TIME_WAIT
                    tw++; break;
                case 0x08: // CLOSE_WAIT
                    closeWait++; break;
                case 0x0A: // LISTEN
                    listen++; break;
                case 0x03: // SYN_RECV
                    syn++; break;
                case 0x07: // CLOSE
                case 0x09: // LAST_ACK
                    close++; break;
            }
        }
        // If no line parsed, the result is null instead of an all-zero table.
        return parsed == 0 ? null : new TcpStates(
            est, tw, closeWait, listen, syn, close, webEstablished, parsed);
    }

    private static int? LocalPort(string address)
    {
        // Taking the last colon also fits the longer tcp6 addresses; colon > 0 requires some text
        // before it.
        int colon = address.LastIndexOf(':');
        return colon > 0 && int.TryParse(address.AsSpan(colon + 1), NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out int port) ? port : null;
    }

    public static SocketSummary? Sockets(string sockstat)
    {
        // Scans for lines such as "TCP: inuse 5 orphan 0 tw 2 alloc 7" and reads name/value pairs;
        // the first valid match wins, and a missing or negative value gives null.
        int? Field(string prefix, string name)
        {
            foreach (string line in sockstat.Split('\n'))
            {
                if (!line.StartsWith(prefix, StringComparison.Ordinal)) continue;
                string[] p = Fields(line[prefix.Length..]);
                for (int i = 0; i + 1 < p.Length; i += 2)
                    if (p[i] == name && int.TryParse(p[i + 1], out int value)
                        && value >= 0) return value;
            }
            return null;
        }
        var summary = new SocketSummary(
            Field("TCP:", "inuse"), Field("TCP:", "orphan"), Field("TCP:", "tw"),
            Field("UDP:", "inuse"), Field("sockets:", "used"));
        // The summary is dropped only when both the TCP in-use count and the sockets-used count
        // are missing.
        return summary.TcpInUse is null && summary.SocketsUsed is null ? null : summary;
    }

    public static FileHandles? Files(string fileNr)
    {
        string[] p = Fields(fileNr);
        // file-nr holds allocated, unused and maximum handles; the middle field is ignored, and a
        // maximum of 0 is rejected.
        return p.Length >= 3 && long.TryParse(p[0], out long open)
            && long.TryParse(p[2], out long max) && open >= 0 && max > 0
            ? new FileHandles(open, max) : null;
    }

    /// <summary>Analyse stricte de <c>nginx stub_status</c> local.</summary>
    public static WebServerStatus? Nginx(string text)
    {
        string[] lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 4 || !lines[0].StartsWith("Active connections:", StringComparison.Ordinal)) return null;
        if (!int.TryParse(lines[0]["Active connections:".Length..].Trim(), out int active)) return null;
        string[] counters = Fields(lines[2]);
        if (counters.Length != 3 || !ulong.TryParse(counters[0], out ulong accepts)
            || !ulong.TryParse(counters[1], out ulong handled)
            || !ulong.TryParse(counters[2], out ulong requests)) return null;
        string[] states = Fields(lines[3]);
        if (states.Length != 6 || states[0] != "Reading:" || states[2] != "Writing:"
            || states[4] != "Waiting:") return null;
        return int.TryParse(states[1], out int reading)
            && int.TryParse(states[3], out int writing)
            && int.TryParse(states[5], out int waiting)
            ? new WebServerStatus(active, reading, writing, waiting, accepts, handled, requests)
            : null;
    }

    /// <summary>Débit entre deux compteurs croissants ; un reset redémarre la mesure.</summary>
    public static double? Rate(ulong? before, ulong? now, double seconds)
        => before is ulong old && now is ulong current && seconds > 0 && current >= old
            ? (current - old) / seconds : null;
}
