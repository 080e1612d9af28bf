/*
 * Turns journal entries and systemd service inspections into a ranked list of incidents. Entries
 * with priority 3 or lower (error and above on the syslog scale) are grouped by unit plus a
 * normalized message, so messages that differ only in hex references or numbers fall together.
 * Each group becomes one incident whose title, meaning and actions come from keyword matching on
 * its latest message. Each service whose active state is "failed" adds its own critical incident,
 * and the result puts critical incidents first, then the most recently seen.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvinia.Core;

public static class IncidentAnalysis
{
    public static Incident[] Build(IEnumerable<LogEntry> entries,
        IEnumerable<ServiceInspection> services)
    {
        // ToDictionary throws if two inspections share a name, and the ordinal comparer makes unit
        // lookups case-sensitive.
        var knownServices = services.ToDictionary(s => s.Name, StringComparer.Ordinal);
        var incidents = new List<Incident>();

        // The newline keeps unit and message apart in the key, and the key also feeds Id, so the
        // same unit and normalized message always produce the same incident id.
        var groups = entries.Where(e => e.Priority <= 3)
            .GroupBy(e => e.Unit + "\n" + Normalize(e.Message));

        foreach (var group in groups)
        {
            // Ascending order makes the last element the latest entry and the first element the
            // first sighting; a group always holds at least one entry, so both indexes exist.
            var ordered = group.OrderBy(e => e.At).ToArray();
            var latest = ordered[^1];
            var explanation = Explain(latest.Message);

            // Keeps at most the 8 most recent entries as evidence, newest first.
            var evidence = ordered.TakeLast(8)
                .Reverse()
                .Select(e => new ServiceEvidence(e.At, "journal", e.Message, RequestId(e.Message)))
                .ToArray();

            // Severity is "Critique" if any grouped entry has priority 2 or lower, otherwise
            // "Attention"; the state reads "Non vérifié" when no inspection matches the unit.
            incidents.Add(new Incident(
                Id(group.Key),
                explanation.Title,
                ordered.Any(e => e.Priority <= 2) ? "Critique" : "Attention",
                latest.Unit,
                knownServices.TryGetValue(latest.Unit, out var s) ? s.ActiveState : "Non vérifié",
                ordered.Length,
                ordered[0].At,
                latest.At,
                explanation.Meaning,
                explanation.Actions,
                evidence,
                Endpoint(latest.Message)));
        }

        // These are added even when a journal incident already exists for the same unit, so one
        // unit can appear twice.
        foreach (var failed in knownServices.Values.Where(s => s.ActiveState == "failed"))
        {
            incidents.Add(new Incident(
                Id("systemd:" + failed.Name),
                "Service en échec",
                "Critique",
                failed.Name,
                failed.ActiveState,
                1,
                failed.At,
                failed.At,
                "systemd signale actuellement ce service en échec. Le résultat et le code de sortie décrivent l’arrêt observé ; ils ne suffisent pas à déterminer sa cause.",
                ["Consulter les dernières erreurs de ce service.", "Contrôler sa configuration et ses dépendances avant de demander un redémarrage."],
                [new ServiceEvidence(failed.At, "systemd",
                    $"État : {failed.ActiveState}/{failed.SubState} · résultat : {failed.Result} · sortie : {failed.ExitStatus}", null)],
                null));
        }

        // Ordering by a boolean descending puts true first; taking 100 only after sorting means
        // the cap drops the oldest non-critical incidents first.
        return [.. incidents
            .OrderByDescending(i => i.Severity == "Critique")
            .ThenByDescending(i => i.LastSeen)
            .Take(100)];
    }

    /// <summary>
    /// The id is the first 24 lowercase hex characters of the SHA-256 of the key.
    /// </summary>
    private static string Id(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 24);
    private static string Normalize(string value)
    {
        // Hex runs of 24 to 64 characters become "[référence]" before standalone digit runs become
        // "[nombre]", so "Job 42 failed" becomes "job [nombre] failed". The result is cut to 240
        // characters.
        var normalized = Regex.Replace(Regex.Replace(value.ToLowerInvariant(), "[a-f0-9]{24,64}", "[référence]"), "\\b\\d+\\b", "[nombre]");
        return normalized[..Math.Min(240, normalized.Length)];
    }

    private static string? RequestId(string text)
    {
        // Case-insensitive; captures exactly 32 hex characters that follow a label such as
        // "request_id" or "réf." and then spaces, a colon or an equals sign.
        var match = Regex.Match(text, "(?i)(?:request[_ -]?id|x-telvinia-request-id|réf\\.)[\\s:=]+([a-f0-9]{32})\\b");
        return match.Success ? match.Groups[1].Value : null;
    }

    private static string? Endpoint(string text)
    {
        var match = Regex.Match(text, "https://[^\\s<>\"']{1,300}");
        return match.Success && Uri.TryCreate(match.Value, UriKind.Absolute, out var uri) &&
            uri.UserInfo.Length == 0 ? uri.GetLeftPart(UriPartial.Path) : null;
    }

    private static (string Title, string Meaning, string[] Actions) Explain(string message)
    {
        // The checks run in order and the first match wins, so a message mentioning both "ssl" and
        // "timeout" is classed as TLS.
        var text = message.ToLowerInvariant();
        if (text.Contains("out of memory") || text.Contains("oom-kill") || text.Contains("oom killer"))
            return ("Manque de mémoire signalé", "Le journal mentionne un manque de mémoire ou une intervention du mécanisme OOM. La consommation au moment de l’incident reste à corréler avec l’historique.", ["Comparer la mémoire et les processus autour de cette heure.", "Vérifier les limites mémoire du service et les événements du noyau."]);
        if (text.Contains("no space left on device") || text.Contains("disk full"))
            return ("Écriture refusée : espace de stockage", "Le journal signale un espace de stockage épuisé. Un manque d’inodes ou un volume différent du disque racine peut aussi provoquer ce message.", ["Contrôler l’espace et les inodes du volume concerné.", "Identifier la croissance des journaux et des données avant de supprimer quoi que ce soit."]);
        if (text.Contains("address already in use") || (text.Contains("bind()") && text.Contains("failed")))
            return ("Conflit d’écoute réseau possible", "Le service rapporte un échec d’ouverture d’un port. Le processus qui utilise ce port et la configuration d’écoute restent à vérifier.", ["Identifier le processus qui écoute sur le port indiqué.", "Vérifier les ports et les doublons dans la configuration du service."]);
        if (text.Contains("permission denied") || text.Contains("access denied"))
            return ("Accès refusé", "Le journal contient un refus d’accès. Cela peut concerner un fichier, un socket ou une authentification ; le message ne permet pas d’attribuer automatiquement la cause.", ["Identifier la ressource et le compte du service.", "Vérifier les permissions attendues sans élargir les droits globalement."]);
        if (text.Contains("certificate") || text.Contains("ssl") || text.Contains("tls"))
            return ("Erreur TLS ou certificat à examiner", "Un message relatif à TLS ou à un certificat a été observé. Une expiration, une chaîne incomplète ou une incompatibilité sont des pistes à vérifier.", ["Contrôler la date d’expiration, le nom de domaine et la chaîne du certificat.", "Comparer l’heure du serveur et les paramètres TLS du service."]);
        if (text.Contains("timed out") || text.Contains("timeout"))
            return ("Délai de réponse dépassé", "Le journal rapporte un dépassement de délai. Le service lent ou sa dépendance doivent être identifiés avant toute modification du délai.", ["Corréler avec les ressources et les connexions SQL à cette heure.", "Vérifier la disponibilité et la latence du service en amont."]);
        if (text.Contains("connection refused") || text.Contains("can't connect") || text.Contains("cannot connect"))
            return ("Connexion à une dépendance refusée", "Le journal rapporte une connexion refusée. Cela peut indiquer un service arrêté, une mauvaise adresse ou un filtrage ; sa cause n’est pas encore établie.", ["Vérifier l’état de la dépendance et son adresse d’écoute.", "Contrôler le chemin réseau et les restrictions entre les services."]);
        // This fallback covers any message that matches none of the keywords above.
        return ("Erreur de service à examiner", "Une entrée de journal de niveau erreur ou supérieur a été observée. Le regroupement rapproche des messages similaires ; il ne constitue pas une preuve de cause commune.", ["Lire les messages exacts et leur chronologie.", "Comparer avec les changements et les actions sur ce même service."]);
    }
}
