/*
 * Turns the result of one anonymous HTTP GET probe into a Diagnostic. The status code picks the
 * severity, the French explanation and the advice, and the status, timing and timestamp are folded
 * into one detail string.
 */
namespace Telvinia.Core;

public static class DiagnosticRules
{
    public static Diagnostic Http(int status, string endpoint, double milliseconds, string requestId, DateTimeOffset at)
    {
        // Three tiers: 500 and above is critical, 400–499 is a warning, and everything lower,
        // including 3xx redirects, is informational.
        var severity = status >= 500 ? "Critique" : status >= 400 ? "Attention" : "Info";
        var title = $"HTTP {status}";
        // Arms are tried in order, so 401, 403, 404 and 429 are matched before the catch-all;
        // other 4xx codes such as 400 get the generic refusal text.
        var cause = status switch
        {
            < 300 => "L’endpoint a répondu à cette requête. Cela ne valide pas ses dépendances internes.",
            >= 300 and < 400 => "Le serveur renvoie une redirection. TELVINIA ne la suit pas automatiquement.",
            401 => "Cet endpoint exige une authentification ; cette sonde est volontairement anonyme.",
            403 => "Le serveur refuse cet accès. Vérifier les permissions, le WAF et les restrictions réseau.",
            404 => "La route demandée n’a pas été trouvée. Vérifier le chemin et les règles de routage.",
            429 => "Le serveur limite les appels. Respecter Retry-After et vérifier les quotas.",
            >= 500 => "Le serveur ou un service en amont a échoué. Le code HTTP seul ne permet pas d’identifier la cause interne.",
            _ => "Le serveur a refusé la requête. Examiner le contrat de cet endpoint."
        };
        var advice = status >= 500 ? "Corréler le Request ID avec les journaux web/PHP et les dépendances SQL. Ne pas redémarrer sans preuve." : "Comparer avec le contrat de l’API et les journaux autorisés.";
        return new Diagnostic(severity, title, endpoint, cause, $"GET anonyme · statut {status} · {milliseconds:F0} ms · {at:O}", advice, requestId, at);
    }
}
