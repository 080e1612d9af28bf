/*
 * Repeats the offer fields and adds account name and email; first and last names default to empty
 * strings.
 */
namespace RaltaRel.Launcher.Core;

public sealed record ApplicationQuote(
    string ApplicationId,
    string Name,
    string Description,
    int PriceCents,
    string Currency,
    int DeviceLimit,
    string AccountName,
    string Email,
    string FirstName = "",
    string LastName = "");
