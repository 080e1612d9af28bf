/*
 * Creates socket HTTP handlers with cookies and automatic redirects off unless requested.
 */
using System.Net.Http;

namespace Telvinia.Core;

public static class ServerHttp
{
    public static SocketsHttpHandler CreateHandler(bool cookies = false, bool redirects = false) => new()
    {
        UseCookies = cookies,
        AllowAutoRedirect = redirects
    };
}
