namespace Telvinia.Core;

/// <summary>
/// Couverture honnête du moniteur. Une métrique sans source sûre reste
/// <c>ready=false</c> avec sa raison : la console ne fabrique pas de valeur.
/// Le trafic HTTP est mesuré via Nginx <c>stub_status</c> (boucle locale),
/// les erreurs et la latence de l’ensemble du trafic web ne sont pas
/// observables sans journaux d’accès Nginx ou Apache.
/// </summary>
public static class ObservabilityCoverage
{
    /// <summary>
    /// The entry order is fixed. http.errors, http.latency and queues are always ready=false
    /// whatever the inputs. For http.requests, "not configured" takes precedence over readability.
    /// For probes, zero targets takes precedence over probeMeasured. So a reason can appear even
    /// when ready is true.
    /// </summary>
    public static MeasureState[] Build(
        bool host, bool tcp, bool nginxConfigured, bool nginxReadable,
        int probeTargets, bool probeMeasured) => new[]
    {
        new MeasureState("load", "Charge système et tâches", host,
            "Agent Linux · /proc", host ? null : "/proc/loadavg illisible ou collecteur en attente."),
        new MeasureState("tcp", "Connexions TCP par état", tcp,
            "Agent Linux · /proc/net/tcp, tcp6",
            tcp ? null : "Tables TCP du noyau illisibles ou collecteur en attente."),
        new MeasureState("http.requests", "Requêtes HTTP du serveur web (débit)", nginxReadable,
            "Nginx stub_status (boucle locale)",
            !nginxConfigured
                ? "Non configuré : renseigner NginxStatusUrl (stub_status en http://127.0.0.1) dans l’environnement de l’agent."
                : nginxReadable ? null : "stub_status configuré mais illisible depuis l’agent."),
        new MeasureState("http.errors", "Erreurs HTTP du serveur web (4xx/5xx)", false,
            "Journaux d’accès Nginx/Apache",
            "Les journaux d’accès ne sont pas lisibles par le compte telvinia-agent ; aucun taux d’erreur serveur n’est estimé. Les erreurs de l’API applicative restent mesurées par le Moniteur API."),
        new MeasureState("http.latency", "Temps de réponse du serveur web (toutes requêtes)", false,
            "Journaux d’accès Nginx/Apache",
            "Non mesuré pour l’ensemble du trafic. Les sondes HTTPS et la durée des requêtes API sont mesurées séparément."),
        new MeasureState("probes", "Sondes DNS · TCP · TLS · TTFB et certificats", probeMeasured,
            "Sondes HTTPS lancées depuis le Serveur",
            probeTargets == 0
                ? "Aucune cible : renseigner ProbeTargets (URL HTTPS) dans l’environnement de l’agent."
                : probeMeasured ? null : "Première sonde en attente."),
        new MeasureState("queues", "Files de messages", false, "—",
            "Aucune file de messages instrumentée sur le Serveur (pas de RabbitMQ/Redis surveillé).")
    };
}
