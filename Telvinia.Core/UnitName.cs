/*
 * Holds source-generated regexes for a lowercase managed name and a systemd service unit name.
 */
using System.Text.RegularExpressions;

namespace Telvinia.Core;

public static partial class UnitName
{
    /// <summary>
    /// Up to 63 characters, starting with a lowercase letter or digit.
    /// </summary>
    [GeneratedRegex(
        """
        \A[a-z0-9][a-z0-9-]{0,62}\z
        """,
        RegexOptions.CultureInvariant)]
    private static partial Regex ManagedName();

    [GeneratedRegex(
        """
        \A[a-zA-Z0-9_.@-]+\.service\z
        """,
        RegexOptions.CultureInvariant)]
    private static partial Regex SystemdUnit();
}
