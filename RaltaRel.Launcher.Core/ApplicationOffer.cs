/*
 * Immutable offer data for one application, with the price held in integer cents.
 */
namespace RaltaRel.Launcher.Core;

public sealed record ApplicationOffer(
    string ApplicationId,
    string Name,
    string Description,
    int PriceCents,
    string Currency,
    int DeviceLimit);
