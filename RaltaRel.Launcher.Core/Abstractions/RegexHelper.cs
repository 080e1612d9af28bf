/*
 * Source-generated regexes that each match an entire string, since \A and \z also reject a
 * trailing newline; hex digests must be lowercase.
 */
using System.Text.RegularExpressions;

namespace RaltaRel.Launcher.Core.Abstractions;

internal static partial class RegexHelper
{
    [GeneratedRegex(@"\A[a-f0-9]{64}\z")]
    internal static partial Regex Sha256HexRegex();

    [GeneratedRegex(@"\A[a-f0-9]{128}\z")]
    internal static partial Regex Sha512HexRegex();

    [GeneratedRegex(@"\A[A-Za-z0-9_-]{1,40}\z")]
    internal static partial Regex SlugRegex();

    /// <summary>
    /// Needs a leading lowercase letter and 2 to 40 characters overall.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9_]{1,39}\z")]
    internal static partial Regex LowerSnakeIdentifierRegex();
}
