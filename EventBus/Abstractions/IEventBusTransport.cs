using System.Threading;
using System.Threading.Tasks;

namespace Evtelio.EventBus.Lib.Abstractions;

/// <summary>
/// A transport that delivers a serialized event to the subscribers of its topic.
/// </summary>
public interface IEventBusTransport
{
    string TransportName { get; }

    Task<bool> SendAsync(string topicName, string eventData, string correlationId = "", CancellationToken cancellationToken = default);
}
