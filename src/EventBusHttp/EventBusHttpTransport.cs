using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evtelio.EventBus.Lib.Abstractions;
using Evtelio.EventBus.Lib.Dtos;
using Evtelio.EventBus.Lib.Settings;
using Microsoft.Extensions.Logging;

namespace Evtelio.Interaction.Lib.EventBusHttp;

/// <summary>
/// HTTP Transport implementation for EventBus V2.
/// Uses topic-based subscriber endpoint configuration from EventBusHttpSetting.Subscribers,
/// similar to Kafka's Topic structure. For each topic, the subscriber list provides the
/// HTTP endpoints to push the event to.
/// Internally uses IHttpClientFactory for connection pooling and resource management.
/// </summary>
public class EventBusHttpTransport : IEventBusTransport
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly string _httpClientName;
    private readonly EventBusHttpSetting _setting;
    private readonly ILogger<EventBusHttpTransport> _logger;
    private readonly string _serviceCode;

    public string TransportName => "HTTP";

    public EventBusHttpTransport(
        IHttpClientFactory httpClientFactory,
        string httpClientName,
        EventBusHttpSetting setting,
        ILogger<EventBusHttpTransport> logger,
        string serviceCode)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _httpClientName = httpClientName ?? throw new ArgumentNullException(nameof(httpClientName));
        _setting = setting ?? throw new ArgumentNullException(nameof(setting));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Unlike the other arguments, the service code is not null-checked, so the envelope's
        // source may be null.
        _serviceCode = serviceCode;
    }

    public async Task<bool> SendAsync(string topicName, string eventData, string correlationId = "", CancellationToken cancellationToken = default)
    {
        // Returns false rather than throwing, so a blank topic is reported as a failed send.
        if (string.IsNullOrWhiteSpace(topicName))
        {
            _logger.LogWarning("EventBusHttpTransport: topicName is null or empty, skipping send");
            return false;
        }

        // Resolve subscriber endpoints from setting (topic → endpoint list)
        var endpoints = ResolveEndpoints(topicName);
        if (endpoints == null || endpoints.Count == 0)
        {
            // No subscribers configured - log debug and return success (nothing to send)
            _logger.LogDebug("EventBusHttpTransport: No subscribers configured for topic '{TopicName}', skipping", topicName);
            // An unsubscribed topic counts as success, so callers treat "nobody listening" the
            // same as "delivered", not as an error.
            return true;
        }

        // Build HTTP message envelope (EventBusHttpMessage is the wire format)
        var message = new EventBusHttpMessage
        {
            IntegrationEventId = TryExtractIntegrationEventId(eventData),
            TopicName = topicName,
            Data = eventData,
            CorrelationId = correlationId,
            SourceServiceCode = _serviceCode,
            CreatedAt = DateTime.UtcNow
        };

        // Serialized once and reused for every endpoint, so all subscribers receive the identical
        // envelope, including the same CreatedAt and IntegrationEventId.
        var json = JsonSerializer.Serialize(message);
        var allSuccess = true;

        foreach (var endpoint in endpoints)
        {
            // Every endpoint is attempted even after one fails, so one bad subscriber never blocks
            // delivery to the rest; the result is false if any single post failed.
            if (!await SendToEndpointAsync(endpoint, json, topicName, cancellationToken))
            {
                allSuccess = false;
            }
        }

        return allSuccess;
    }

    private async Task<bool> SendToEndpointAsync(string endpoint, string json, string topicName, CancellationToken cancellationToken)
    {
        try
        {
            // The named client is taken from the factory per send rather than held in a field, so
            // the factory manages handler lifetime and pooling.
            var httpClient = _httpClientFactory.CreateClient(_httpClientName);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await httpClient.PostAsync(endpoint, content, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogDebug("EventBusHttpTransport: Successfully delivered topic '{TopicName}' to {Endpoint}", topicName, endpoint);
                return true;
            }

            _logger.LogWarning("EventBusHttpTransport: HTTP {StatusCode} from {Endpoint} for topic '{TopicName}'",
                (int)response.StatusCode, endpoint, topicName);
            return false;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("EventBusHttpTransport: Send cancelled for topic '{TopicName}' → {Endpoint}", topicName, endpoint);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "EventBusHttpTransport: Failed to send topic '{TopicName}' to {Endpoint}", topicName, endpoint);
            return false;
        }
    }

    /// <summary>
    /// Try to extract the IntegrationEventId from the serialized eventData JSON.
    /// Falls back to a new Guid if not found.
    /// </summary>
    private static Guid TryExtractIntegrationEventId(string eventData)
    {
        try
        {
            using var doc = JsonDocument.Parse(eventData);
            // Both PascalCase and camelCase property names are accepted so payloads serialized
            // with either naming policy yield their id.
            if (doc.RootElement.TryGetProperty("IntegrationEventId", out var idElement) ||
                doc.RootElement.TryGetProperty("integrationEventId", out idElement))
            {
                if (idElement.TryGetGuid(out var id))
                    return id;
            }
        }
        catch
        {
            // Ignore parsing errors - fall through to generate new Guid
        }

        // Invalid JSON, a non-object root, a missing property or a non-Guid value all end here
        // with a fresh id, so the envelope always carries one.
        return Guid.NewGuid();
    }

    /// <summary>
    /// Resolve HTTP endpoints for a topic from the Subscribers dictionary.
    /// First tries exact topic match, then falls back to wildcard "*" entry.
    /// </summary>
    private List<string>? ResolveEndpoints(string topicName)
    {
        // An exact entry with a null or empty list is treated as absent, so it falls back to the
        // wildcard instead of silencing the topic.
        if (_setting.Subscribers.TryGetValue(topicName, out var endpoints) && endpoints != null && endpoints.Count > 0)
        {
            return endpoints;
        }

        // The "*" entry is the catch-all used only when the topic has no usable endpoints of its
        // own.
        if (_setting.Subscribers.TryGetValue("*", out var wildcardEndpoints) && wildcardEndpoints != null && wildcardEndpoints.Count > 0)
        {
            _logger.LogDebug("EventBusHttpTransport: Topic '{TopicName}' using wildcard '*' subscriber endpoints", topicName);
            return wildcardEndpoints;
        }

        return null;
    }
}
