/*
 * Checks a console password against a stored PBKDF2-SHA256 hash and locks out further attempts for
 * 30 seconds after five failures in a row. Verify reads and updates the failure count and block
 * deadline kept on the instance, so a single gate must be reused across attempts for the lockout
 * to hold.
 */
using System.Security.Cryptography;

namespace RaltaRel.Launcher.Core;

public readonly record struct ConsoleAccessResult(bool Accepted, int RetryAfterSeconds);

public sealed class ConsoleAccessGate
{
    byte[] salt;
    byte[] expected;
    int failures;
    DateTimeOffset blockedUntil;

    public ConsoleAccessGate(byte[] salt, byte[] expectedHash)
    {
        this.salt = salt; expected = expectedHash;
    }

    public static ConsoleAccessGate CreateDefault() => new(
        Convert.FromHexString("000000000000000000000000000000000000000000000000"),
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000"));

    public ConsoleAccessResult Verify(string? password, DateTimeOffset now)
    {
        // While blocked, returns without hashing or counting a failure; the wait rounds up, so 0.2
        // seconds left reports 1.
        if (now < blockedUntil) return new(false, (int)Math.Ceiling((blockedUntil - now).TotalSeconds));
        bool accepted = false;
        // A null, empty or over-128-character password skips hashing but still counts as a
        // failure.
        if (password is { Length: > 0 and <= 128 })
        {
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32);
            try { accepted = CryptographicOperations.FixedTimeEquals(actual, expected); }
            finally { CryptographicOperations.ZeroMemory(actual); }
        }
        if (accepted) { failures = 0; return new(true, 0); }
        // The fifth failure in a row resets the count and starts the block, returning a wait of
        // 30.
        if (++failures >= 5)
        {
            failures = 0;
            blockedUntil = now.AddSeconds(30);
            return new(false, 30);
        }
        return new(false, 0);
    }
}
