/*
 * Immutable connection settings for one host, including key path, secret and fingerprint.
 */
namespace Telvinia.Core;

public sealed record ServerCredentials(
    string Host,
    int Port,
    string User,
    string KeyPath,
    string Secret,
    string Fingerprint);
