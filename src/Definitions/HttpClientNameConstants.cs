namespace Evtelio.Interaction.Lib.Definitions;

/// <summary>
/// Central registry of named HttpClient names resolved through IHttpClientFactory.
/// </summary>
public class HttpClientNameConstants
{
    public const string OidcClient = "OidcClient";
    /// <summary>
    /// Must match the name under which the event bus client is registered with the factory.
    /// </summary>
    public const string EventBusHttpClient = "EventBusHttpClient";
}
