/*
 * Holds mutable settings for an API client: a language cookie defaulting to Zh, two environment
 * switches, a flag that starts enabled, and two optional callbacks.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zalbelor.Net.Networking;

public sealed class ApiClientOptions
{
    public LanguageCookie Language { get; set; } = LanguageCookie.Zh;
    public bool GrayEnvironment { get; set; }
    public bool IntranetEnvironment { get; set; }

    public bool Ec115Enabled { get; set; } = true;

    public Action<HttpRequestMessage>? OnRequestSucceeded { get; set; }

    /// <summary>
    /// Optional async hook that takes a Uri and a cancellation token and may complete with a null
    /// string.
    /// </summary>
    public Func<Uri, CancellationToken, Task<string?>>? OnSecurityVerificationRequired { get; set; }
}
