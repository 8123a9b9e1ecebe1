using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ObmeLio.Core;

/// <summary>A sign-in failure that carries a code.</summary>
public sealed class SignInException(string code, string message = "Sign-in failed.") : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>Calrotro Access is unavailable right now.</summary>
public sealed class ServiceUnavailableException()
    : Exception("Calrotro Access is unavailable.");

/// <summary>
/// Release-access failure; like SignInException, it carries a code apart from the message for
/// callers to match.
/// </summary>
public sealed class ReleaseAccessException(string code, string message = "Release access was refused.") : Exception(message)
{
    public string Code { get; } = code;
}
