using System;

namespace Evtelio.EventBus.Lib.Dtos;

/// <summary>
/// The envelope posted to each HTTP subscriber of a topic.
/// </summary>
public class EventBusHttpMessage
{
    public Guid IntegrationEventId { get; set; }
    public string TopicName { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public string? SourceServiceCode { get; set; }
    public DateTime CreatedAt { get; set; }
}
