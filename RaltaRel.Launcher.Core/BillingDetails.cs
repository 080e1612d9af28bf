/*
 * Immutable record of a billing name and postal address with a country code.
 */
namespace RaltaRel.Launcher.Core;

public sealed record BillingDetails(
    string FirstName,
    string LastName,
    string AddressLine1,
    string PostalCode,
    string City,
    string CountryCode);
