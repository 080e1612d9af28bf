/*
 * Defines the records for service operations, incidents and incident reports, and turns raw
 * key=value service property text into a ServiceInspection. Parse keeps only the keys named in
 * Fields. It reads missing or unparsable values as empty text or null, and narrows the requested
 * actions to those the unit supports. ValidAction checks the shape of an action request.
 */
using System.Globalization;

namespace Telvinia.Core;

public sealed record ServiceOperation(
    string Id,
    string Target,
    string Action,
    long ActorId,
    string RequestId,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    string Code,
    ServiceInspection? VerifiedState = null);

public sealed record Incident(
    string Id,
    string Title,
    string Severity,
    string Unit,
    string State,
    int Occurrences,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    string Explanation,
    string[] Checks,
    ServiceEvidence[] Evidence,
    string? Endpoint = null);

public sealed record IncidentReport(DateTimeOffset At, string Scope, Incident[] Incidents, ServiceOperation[] Operations);

public static class ServiceProperties
{
    /// <summary>
    /// The property names that Parse accepts; lines with any other key are dropped.
    /// </summary>
    public static readonly string[] Fields =
    [
        "Id","Description","LoadState","ActiveState","SubState","UnitFileState","MainPID","MemoryCurrent",
        "CPUUsageNSec","NRestarts","Result","ExecMainStatus","FragmentPath","ActiveEnterTimestamp",
        "InvocationID","CanReload","NeedDaemonReload"
    ];

    public static ServiceInspection Parse(string raw, DateTimeOffset at, string[] actions)
    {
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in raw.Split('\n'))
        {
            var split = line.IndexOf('=');
            // The check split > 0 skips lines that have no '=' or an empty key. A repeated key
            // keeps its last value, and TrimEnd strips the carriage return left by CRLF input.
            if (split > 0 && Fields.Contains(line[..split]))
                data[line[..split]] = line[(split + 1)..].TrimEnd('\r');
        }
        string S(string key) => data.GetValueOrDefault(key, "");
        // Negative or non-integer text becomes null, so "-1" or "[not set]" counts as missing.
        long? N(string key) => long.TryParse(S(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : null;
        // CPU nanoseconds become seconds, so 2500000000 gives 2.5, and counts above int.MaxValue
        // are clamped. Restart and start pass through when requested, reload only when CanReload
        // is "yes", and any other action is dropped.
        return new ServiceInspection(
            Policies.Service(S("Id")), Policies.Redact(S("Description")), S("LoadState"), S("ActiveState"),
            S("SubState"), S("UnitFileState"), N("MainPID") ?? 0, N("MemoryCurrent"),
            N("CPUUsageNSec") is { } cpu ? cpu / 1_000_000_000.0 : null, (int)Math.Min(int.MaxValue, N("NRestarts") ?? 0),
            S("Result"), (int)Math.Min(int.MaxValue, N("ExecMainStatus") ?? 0), S("FragmentPath"),
            S("ActiveEnterTimestamp"), S("InvocationID"), S("CanReload") == "yes", S("NeedDaemonReload") == "yes",
            at, actions.Where(a => a is "restart" or "start" || (a == "reload" && S("CanReload") == "yes")).ToArray());
    }

    /// <summary>
    /// The operation id must be exactly 32 lowercase hex characters. The invocation id may be empty
    /// or 32 lowercase hex characters, but null fails.
    /// </summary>
    public static bool ValidAction(ServiceActionRequest request) =>
        request.Action is "restart" or "reload" or "start" &&
        request.OperationId != null &&
        System.Text.RegularExpressions.Regex.IsMatch(request.OperationId, "^[a-f0-9]{32}$") &&
        (request.InvocationId?.Length == 0 || (request.InvocationId != null && System.Text.RegularExpressions.Regex.IsMatch(request.InvocationId, "^[a-f0-9]{32}$")));
}
