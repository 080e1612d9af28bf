/*
 * Immutable row records for listing processes, services and files.
 */
namespace Telvinia.Core;

using System;

/// <summary>
/// Every field is a string, so Cpu and Memory hold text rather than numbers.
/// </summary>
public sealed record ProcessRow(string Pid, string Name, string User, string Cpu, string Memory);
public sealed record ServiceRow(string Name, string State, string Detail);

public sealed record FileRow(string Name, string FullPath, bool Directory, long Bytes, DateTime Modified);
