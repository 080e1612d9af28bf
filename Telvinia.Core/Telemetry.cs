/*
 * Pairs total and idle CPU counts as unsigned 64-bit values.
 */
namespace Telvinia.Core;


public sealed record CpuCounter(ulong Total, ulong Idle);
