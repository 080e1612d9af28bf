/*
 * Builds one shell command that runs system, process, service, network and disk probes, printing a
 * marker line between their outputs, under the C locale so output formats stay fixed.
 */
namespace Telvinia.Core;

public static class CollectorScript
{
    public static readonly string Value =
        "LC_ALL=C; export LC_ALL; " +
        string.Join("; printf '\\n@@TELVINIA@@\\n'; ",
            "cat /proc/stat",
            "cat /proc/meminfo",
            "df -P /",
            "uname -sr",
            "uptime -p",
            "ps -eo pid=,comm=,user=,pcpu=,rss= --sort=-rss | head -n 30",
            "systemctl list-units --type=service --all --no-pager --plain --no-legend | head -n 250",
            "cat /proc/net/dev 2>/dev/null || true",
            "cat /proc/net/route 2>/dev/null || true",
            "cat /proc/diskstats 2>/dev/null || true",
            "lsblk -dn -o KNAME,TYPE 2>/dev/null || true",
            "df -P -l -x tmpfs -x devtmpfs 2>/dev/null || true");
}
