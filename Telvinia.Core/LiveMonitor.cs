/*
 * Bundles a metric snapshot with optional CPU, network and disk readings, where null means absent
 * and sampling defaults to 1000 ms.
 */
namespace Telvinia.Core;

using System;

public sealed record LiveFrame(
    MetricSnapshot Snapshot,
    double? CpuPercent,
    double? NetworkIn,
    double? NetworkOut,
    double? DiskRead,
    double? DiskWrite,
    DateTimeOffset DetailsAt,
    int SampleMilliseconds = 1000);
