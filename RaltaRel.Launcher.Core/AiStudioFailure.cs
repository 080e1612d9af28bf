/*
 * An exception that carries a kind string and a status code, which is zero unless given.
 */
namespace RaltaRel.Launcher.Core;

public sealed class AiStudioFailure : Exception
{
    public AiStudioFailure(string message, string kind, int status = 0) : base(message)
    {
        Kind = kind; Status = status;
    }
    public string Kind { get; }
    public int Status { get; }
}
