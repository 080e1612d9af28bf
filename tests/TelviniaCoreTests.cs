/*
 * Exercises the core library end to end with fixed text fixtures: raw collector output is parsed
 * into snapshots and rates, host pressure readings, alert tracking, incident grouping, service
 * properties, input policies, HTTP diagnostics and release permissions. Each test builds its
 * inputs inline, calls static parsers or a fresh tracker, and asserts exact records, including
 * null or exception results for malformed input. The helper `Collect` assembles a full
 * twelve-section collector payload. Only the CPU counters and disk statistics vary between calls,
 * so two parses taken two seconds apart can be compared as rates.
 */
using System.Security.Cryptography;
using Telvinia.Core;

namespace RaltaRel.Tests;

public class TelviniaCoreTests
{
    /// <summary>
    /// A single fixed instant, so every timestamp and expiry check in the tests is deterministic
    /// and offsets are expressed as added seconds or minutes.
    /// </summary>
    static readonly DateTimeOffset At = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Joins twelve sections with the marker line in the same order the parser expects; only the
    /// first (CPU) and tenth (disk statistics) vary, everything else stays identical between
    /// snapshots.
    /// </summary>
    static string Collect(string stat, string diskstats) => string.Join("\n@@TELVINIA@@\n",
        stat,
        "MemTotal:       1000 kB\nMemAvailable:    250 kB",
        "Filesystem 1024-blocks Used Available Capacity Mounted on\n/dev/sda1 100 42 58 42% /",
        "Linux 6.1.0",
        "up 2 days",
        "  1 systemd root 0.5 2048\n 77 nginx www-data 1.5",
        "nginx.service loaded active running A high performance web server\nbad line",
        "Inter-|   Receive\n face |bytes\n    lo: 5 1 0 0 0 0 0 0 5 1 0 0 0 0 0 0\n  eth0: 1000 10 0 0 0 0 0 0 2000 20 0 0 0 0 0 0",
        "Iface\tDestination\tGateway\tFlags\tRefCnt\tUse\tMetric\tMask\tMTU\tWindow\tIRTT\neth0\t00000000\t0101A8C0\t0003\t0\t0\t100\t00000000\t0\t0\t0",
        diskstats,
        "sda disk\nsr0 rom",
        "Filesystem 1024-blocks Used Available Capacity Mounted on\n/dev/sda1 2097152 1048576 1048576 50% /");

    [Fact]
    public void T1_CollectorOutputParsedToSnapshotAndRates()
    {
        // Eleven markers in the collector script mean twelve sections, matching the twelve
        // arguments joined by `Collect`.
        Assert.Equal(11, CollectorScript.Value.Split("@@TELVINIA@@").Length - 1);
        // The `sda1` line is a partition, and the block list marks only `sda` as a disk, so only
        // `sda` should feed disk I/O.
        var first = MetricsParser.Parse(Collect("cpu  100 0 50 800 50 0 0 0\ncpu0 1 1 1 1", "   8 0 sda 100 0 2000 0 50 0 4000 0 0 0 0\n   8 1 sda1 1 0 9 0 1 0 9 0 0 0 0"), At);
        var second = MetricsParser.Parse(Collect("cpu  150 0 100 900 50 0 0 0", "   8 0 sda 100 0 2010 0 50 0 4020 0 0 0 0"), At.AddSeconds(2));

        // The first counter is the sum of the fields, 100+50+800+50 = 1000; the second is 800+50 =
        // 850.
        Assert.Equal(new CpuCounter(1000, 850), first.Cpu);
        // Second totals are 1200 and 950, so the deltas are 200 and 100, giving 50 percent.
        Assert.Equal(50, MetricsParser.CpuPercent(first.Cpu, second.Cpu));
        // Swapping the snapshots makes the deltas negative, which must yield null rather than a
        // negative percent.
        Assert.Null(MetricsParser.CpuPercent(second.Cpu, first.Cpu));
        // 250 of 1000 kB available means 75 percent used.
        Assert.Equal(75, first.MemoryPercent);
        Assert.Equal(42, first.DiskPercent);
        Assert.Equal(("Linux 6.1.0", "up 2 days"), (first.Platform, first.Uptime));
        // The second process row has only five fields and is dropped; the 2048 in the kept row is
        // shown as 2048 / 1024 = 2.0.
        Assert.Equal(new ProcessRow("1", "systemd", "root", "0.5 %", "2.0 Mio"), Assert.Single(first.Processes));
        // The malformed "bad line" is skipped, so exactly one service row remains.
        Assert.Equal(new ServiceRow("nginx.service", "active / running", "A high performance web server"), Assert.Single(first.Services));
        // The loopback line is ignored; for eth0 the first field gives received bytes 1000 and the
        // ninth gives sent bytes 2000.
        Assert.Equal(new ByteCounters("eth0", 1000, 2000), first.Network);
        // Sector counts 2000 and 4000 are multiplied by 512 to get bytes.
        Assert.Equal(new ByteCounters("sda", 2000 * 512, 4000 * 512), first.DiskIo);
        // 2097152 and 1048576 blocks of 1024 bytes become 2 and 1 in the volume row, with the 50
        // percent taken from the capacity column.
        Assert.Equal(new VolumeRow("/", "/dev/sda1", 1, 2, 50), Assert.Single(first.Volumes));
        // Deltas of 10 and 20 sectors become 5120 and 10240 bytes over 2 seconds, so the rates are
        // 2560 and 5120 per second.
        Assert.Equal((2560, 5120), ExtendedMetrics.Rates(first.DiskIo, second.DiskIo, 2));
        // Counters going backwards give the default tuple, as do counters from two different
        // devices on the next line.
        Assert.Equal(default, ExtendedMetrics.Rates(second.DiskIo, first.DiskIo, 2));
        Assert.Equal(default, ExtendedMetrics.Rates(first.DiskIo, first.Network, 2));
    }

    [Fact]
    public void T1_ShortCollectionRefusedAndSevenSectionsKeepExtendedEmpty()
    {
        // Only two sections are present, which is too few to build a snapshot.
        Assert.Throws<FormatException>(() => MetricsParser.Parse("cpu 1 2 3 4 5\n@@TELVINIA@@\nMemTotal: 1 kB", At));
        // Keeps the first seven sections, dropping everything from network counters onward.
        var seven = string.Join("\n@@TELVINIA@@\n", Collect("cpu  1 1 1 1 1", "").Split("\n@@TELVINIA@@\n").Take(7));
        var snapshot = MetricsParser.Parse(seven, At);
        Assert.Null(snapshot.Network);
        Assert.Empty(snapshot.Volumes);
        // The route table names only `lo`, which has no match in the interface counters, so no
        // network counters come back.
        Assert.Null(ExtendedMetrics.Network("eth0: 1 2", "Iface Destination\nlo 00000000 0 0 0 0 0 0"));
        // The device list holds only a `rom` entry, so no disk is chosen.
        Assert.Null(ExtendedMetrics.DiskIo("8 0 sda 1 0 1 0 1 0 1", "sr0 rom"));
    }

    [Fact]
    public void T2_HostPressureAndCoverage()
    {
        // A zero second argument comes back as 1 in the result; the run-queue field is split into
        // 2 and 300.
        Assert.Equal(new HostLoad(0.5, 0.4, 0.3, 2, 300, 1), HostStats.Load("0.50 0.40 0.30 2/300 12345", 0));
        // A NaN load value makes the whole reading null.
        Assert.Null(HostStats.Load("0.50 NaN 0.30 2/300 1", 4));
        // 2097152 kB total and 1048576 kB free give 2 total, 1 used and 50 percent.
        Assert.Equal(new SwapUsage(2, 1, 50), HostStats.Swap("SwapTotal: 2097152 kB\nSwapFree: 1048576 kB"));
        // With zero swap the percent is null instead of a division by zero.
        Assert.Equal(new SwapUsage(0, 0, null), HostStats.Swap("SwapTotal: 0 kB\nSwapFree: 0 kB"));
        // Free greater than total is refused as inconsistent.
        Assert.Null(HostStats.Swap("SwapTotal: 1 kB\nSwapFree: 2 kB"));

        // The header row is skipped and the six data rows are counted by state, with the given
        // port set passed in.
        var tcp = HostStats.Tcp([
            "  sl  local_address rem_address   st",
            "   0: 0100007F:0050 00000000:0000 0A",
            "   1: 0100007F:01BB 0200007F:C350 01",
            "   2: 0100007F:1F90 0200007F:C351 01",
            "   3: 0100007F:1F90 0200007F:C352 06",
            "   4: 0100007F:1F90 0200007F:C353 08",
            "   5: 0100007F:1F90 0200007F:C354 09"], new HashSet<int> { 80, 443 });
        Assert.Equal(new TcpStates(2, 1, 1, 1, 0, 1, 1, 6), tcp);
        // The third argument of 1 caps the rows read, so two rows give a total of 1.
        Assert.Equal(1, HostStats.Tcp(["0: 0:0 0:0 0A", "1: 0:0 0:0 0A"], new HashSet<int>(), 1)!.Total);
        // With only a header there are no rows, so the result is null.
        Assert.Null(HostStats.Tcp(["header"], new HashSet<int>()));

        Assert.Equal(new SocketSummary(5, 0, 2, 3, 120),
            HostStats.Sockets("sockets: used 120\nTCP: inuse 5 orphan 0 tw 2 alloc 7 mem 1\nUDP: inuse 3 mem 1"));
        // Without the `sockets` and `TCP` lines the summary cannot be built.
        Assert.Null(HostStats.Sockets("UDP: inuse 3"));
        Assert.Equal(new FileHandles(1024, 65536), HostStats.Files("1024\t0\t65536"));
        Assert.Null(HostStats.Files("1024 0 0"));

        // Trailing spaces and a CRLF line ending must not break parsing of the status page.
        Assert.Equal(new WebServerStatus(3, 0, 1, 2, 10, 10, 42), HostStats.Nginx(
            "Active connections: 3 \r\nserver accepts handled requests\n 10 10 42 \nReading: 0 Writing: 1 Waiting: 2 \n"));
        // A non-numeric active count makes the whole status null.
        Assert.Null(HostStats.Nginx("Active connections: x\na\n1 2 3\nReading: 0 Writing: 1 Waiting: 2"));
        // The counter rises by 10 over 2 seconds, so the rate is 5; a falling counter gives null.
        Assert.Equal(5, HostStats.Rate(10, 20, 2));
        Assert.Null(HostStats.Rate(20, 10, 2));

        // Coverage entries come back in a fixed order of seven keys; an entry carries a reason
        // only when it is not covered.
        var coverage = ObservabilityCoverage.Build(true, false, false, false, 0, false);
        Assert.Equal(["load", "tcp", "http.requests", "http.errors", "http.latency", "probes", "queues"], coverage.Select(m => m.Key));
        Assert.Null(coverage[0].Reason);
        Assert.Contains("NginxStatusUrl", coverage[2].Reason);
        Assert.Contains("ProbeTargets", coverage[5].Reason);
        var configured = ObservabilityCoverage.Build(true, true, true, false, 2, true);
        // With the other flags set, the HTTP request entry's reason mentions illegibility instead
        // of the missing setting, and two probe targets clear the probe reason.
        Assert.Contains("illisible", configured[2].Reason);
        Assert.Null(configured[5].Reason);
    }

    /// <summary>
    /// Builds a reading at a second offset with only CPU and disk set and every other metric null.
    /// </summary>
    static MonitorPoint Point(int second, double? cpu = null, double? disk = null) =>
        new(At.AddSeconds(second), cpu, null, disk, null, null, null, null);

    [Fact]
    public void T3_AlertsOpenAcknowledgeResolveAndRestore()
    {
        var tracker = new AlertTracker();
        Assert.Empty(tracker.Observe(Point(0, 95)));
        Assert.Empty(tracker.Observe(Point(10, 95)));
        var opened = tracker.Observe(Point(20, 95, disk: 91));
        Assert.Equal(["cpu", "disk"], opened.Select(a => a.Metric));
        Assert.Equal(["Attention", "Critique"], opened.Select(a => a.Severity));
        // While both alerts are open, further high readings return nothing new.
        Assert.Empty(tracker.Observe(Point(30, 95, disk: 88)));
        var saved = tracker.Alerts.ToArray();

        // An acknowledgement with 0 as the second argument is refused; a repeated acknowledgement
        // returns the same instance and keeps the first.
        Assert.Null(tracker.Acknowledge(opened[0].Id, 0, At));
        var acknowledged = tracker.Acknowledge(opened[0].Id, 7, At.AddSeconds(31))!;
        Assert.Equal("Prise en compte", acknowledged.State);
        Assert.Same(acknowledged, tracker.Acknowledge(opened[0].Id, 8, At.AddSeconds(40)));

        // A CPU reading of 80 resolves the CPU alert.
        var resolved = Assert.Single(tracker.Observe(Point(40, 80, disk: 50)), a => a.Metric == "cpu");
        Assert.Equal("Résolue", resolved.State);

        // A gap of more than 25 s restarts the count of consecutive readings.
        var gap = new AlertTracker();
        gap.Observe(Point(0, 95));
        gap.Observe(Point(10, 95));
        // Readings at 10 and 60 seconds are 50 seconds apart, so the count restarts.
        Assert.Empty(gap.Observe(Point(60, 95)));

        var restored = new AlertTracker();
        // Restoring alerts in reverse order must keep the same set of ids.
        restored.Restore(saved.Reverse());
        Assert.Equal(saved.Select(a => a.Id).Order(), restored.Alerts.Select(a => a.Id).Order());
        // The restored disk alert is still open, so a new high disk reading returns no disk alert.
        Assert.DoesNotContain(restored.Observe(Point(50, 95, disk: 95)), a => a.Metric == "disk");
    }

    /// <summary>
    /// Shared service fixture with a negative restart count, a password in the description and an
    /// unknown key.
    /// </summary>
    const string ServiceText = "Id=nginx.service\nDescription=web password=hunter2\nActiveState=failed\nSubState=failed\n" +
        "Result=exit-code\nExecMainStatus=1\nCanReload=yes\nMemoryCurrent=1048576\nCPUUsageNSec=2000000000\nNRestarts=-3\nOther=x";

    [Fact]
    public void T4_IncidentsFromLogsAndServices()
    {
        var nginx = ServiceProperties.Parse(ServiceText, At, ["restart", "reload", "stop"]);
        var hex = new string('a', 32);
        // The two "connection refused" messages differ only by a number and should merge into one
        // incident; the informational "started" entry creates none.
        var incidents = IncidentAnalysis.Build([
            new LogEntry(At, 3, "php.service", "connection refused to db 10"),
            new LogEntry(At.AddMinutes(1), 3, "php.service", "connection refused to db 11"),
            new LogEntry(At.AddMinutes(2), 6, "php.service", "started"),
            new LogEntry(At.AddMinutes(3), 2, "nginx.service", $"Out of memory at https://api.example.com/x?token=1 request_id={hex}")
        ], [nginx]);

        Assert.Equal(3, incidents.Length);
        var memory = incidents.Single(i => i.Title == "Manque de mémoire signalé");
        // The service's failed state is attached, and the endpoint loses its query string.
        Assert.Equal(("Critique", "failed", "https://api.example.com/x"), (memory.Severity, memory.State, memory.Endpoint));
        // The 32-character hex request id is pulled out as evidence.
        Assert.Equal(hex, Assert.Single(memory.Evidence).RequestId);
        var refused = incidents.Single(i => i.Unit == "php.service");
        Assert.Equal(("Connexion à une dépendance refusée", "Attention", "Non vérifié", 2), (refused.Title, refused.Severity, refused.State, refused.Occurrences));
        // The newest of the two merged messages comes first in the evidence.
        Assert.Equal("connection refused to db 11", refused.Evidence[0].Message);
        Assert.Equal("Service en échec", incidents.Single(i => i.Evidence[0].Source == "systemd").Title);
        Assert.Equal("php.service", incidents[^1].Unit);
    }

    [Fact]
    public void T4_ServicePropertiesAndActions()
    {
        var nginx = ServiceProperties.Parse(ServiceText, At, ["restart", "reload", "stop"]);
        // The password in the description is masked, 2000000000 ns becomes 2.0 seconds, and the
        // negative restart count becomes 0.
        Assert.Equal(("nginx.service", "web password=[masqué]", 1048576L, 2.0, 0), (nginx.Name, nginx.Description, nginx.MemoryBytes, nginx.CpuSeconds, nginx.Restarts));
        // Requested stop is not offered for this service; with `CanReload=no`, reload is dropped
        // while start stays.
        Assert.Equal(["restart", "reload"], nginx.AllowedActions);
        Assert.Equal(["start"], ServiceProperties.Parse("Id=a.service\nCanReload=no", At, ["reload", "start"]).AllowedActions);
        // A unit id starting with a hyphen is rejected.
        Assert.Throws<ArgumentException>(() => ServiceProperties.Parse("Id=-a.service", At, []));

        var id = new string('b', 32);
        // Restart and reload are accepted with an empty or 32-character third value; stop, a short
        // third value, or an uppercase character in the id are refused.
        Assert.True(ServiceProperties.ValidAction(new ServiceActionRequest("nginx.service", "restart", "", id)));
        Assert.True(ServiceProperties.ValidAction(new ServiceActionRequest("nginx.service", "reload", id, id)));
        Assert.False(ServiceProperties.ValidAction(new ServiceActionRequest("nginx.service", "stop", "", id)));
        Assert.False(ServiceProperties.ValidAction(new ServiceActionRequest("nginx.service", "start", "xyz", id)));
        Assert.False(ServiceProperties.ValidAction(new ServiceActionRequest("nginx.service", "start", "", "B" + id[1..])));
    }

    [Fact]
    public void T5_PoliciesAndDiagnostics()
    {
        var key = new byte[] { 1, 2, 3 };
        // Builds the expected fingerprint as "SHA256:" followed by the key's base64 hash with its
        // padding removed.
        var fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(key)).TrimEnd('=');
        Assert.True(Policies.HostKeyMatches(key, fingerprint));
        Assert.False(Policies.HostKeyMatches([1, 2, 4], fingerprint));
        Assert.Equal("site-1", Policies.Site("site-1"));
        Assert.Throws<ArgumentException>(() => Policies.Site("-site"));
        Assert.Equal("a@b.service", Policies.Service("a@b.service"));
        Assert.Throws<ArgumentException>(() => Policies.Service("nginx"));
        Assert.Equal("https://api.example.com/v1", Policies.Endpoint("https://api.example.com/v1").AbsoluteUri);
        // Plain HTTP, embedded credentials, a query, a fragment and a relative address are each
        // refused.
        foreach (var bad in new[] { "http://a.example/", "https://u:p@a.example/", "https://a.example/?q=1", "https://a.example/#f", "a" })
            Assert.Throws<ArgumentException>(() => Policies.Endpoint(bad));

        // Bearer tokens, cookie values, the `code` parameter and the password must vanish, while
        // unrelated query parameters stay.
        var redacted = Policies.Redact("Authorization: Bearer abc\nbearer xyz, ok\nCookie: s=1\nGET /cb?code=123&x=1 password=hunter2");
        Assert.DoesNotContain("abc", redacted);
        Assert.DoesNotContain("xyz", redacted);
        Assert.DoesNotContain("s=1", redacted);
        Assert.DoesNotContain("123", redacted);
        Assert.DoesNotContain("hunter2", redacted);
        Assert.Contains("&x=1", redacted);

        // A 503 is critical, a 401 explanation mentions authentication, other 4xx codes warn and a
        // 3xx is informational.
        var failure = DiagnosticRules.Http(503, "/a", 12, "r", At);
        Assert.Equal(("Critique", "HTTP 503"), (failure.Severity, failure.Title));
        Assert.Contains("authentification", DiagnosticRules.Http(401, "/a", 1, "r", At).Explanation);
        Assert.Equal("Attention", DiagnosticRules.Http(418, "/a", 1, "r", At).Severity);
        Assert.Equal("Info", DiagnosticRules.Http(302, "/a", 1, "r", At).Severity);
    }

    [Fact]
    public void T6_ReleasePermission()
    {
        // Matching versions are allowed, and the permission stays valid at 30 seconds but not at 3
        // minutes.
        var allowed = ClientReleasePermission.For("1.2.3", "1.2.3", At);
        Assert.True(allowed.Allowed);
        Assert.True(allowed.ValidFor("1.2.3", At.AddSeconds(30)));
        Assert.False(allowed.ValidFor("1.2.3", At.AddMinutes(3)));
        Assert.False(allowed.ValidFor("1.2.4", At));
        // Altering the lifetime, package id or allowed flag after creation invalidates the
        // permission.
        Assert.False((allowed with { ValidForSeconds = 300 }).ValidFor("1.2.3", At));
        Assert.False((allowed with { PackageId = "Other" }).ValidFor("1.2.3", At));

        // A refused permission is still valid as a record of refusal for its own version.
        var refused = ClientReleasePermission.For("1.2.2", "1.2.3", At);
        Assert.False(refused.Allowed);
        Assert.True(refused.ValidFor("1.2.2", At));
        Assert.False((refused with { Allowed = true }).ValidFor("1.2.2", At));
        // A non-numeric version never validates, and "latest" cannot be a target.
        Assert.False(ClientReleasePermission.For("dev", "1.2.3", At).ValidFor("dev", At));
        Assert.Throws<ArgumentException>(() => ClientReleasePermission.For("1.2.3", "latest", At));
        Assert.True(ClientReleasePermission.ValidVersion("1.2.3-preview.4"));
    }
}
