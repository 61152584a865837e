/*
 * Tests EventBusHttpTransport, built by Create from the named client with the shared
 * RecordingHandler as its primary handler, so every request it makes is recorded in _handler.Posts
 * without touching the network. Received turns a recorded body back into EventBusHttpMessage so
 * the tests can check routing by topic, the "*" fallback, results on failure, event ids and
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evtelio.EventBus.Lib.Dtos;
using Evtelio.EventBus.Lib.Settings;
using Evtelio.Interaction.Lib.Definitions;
using Evtelio.Interaction.Lib.EventBusHttp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evtelio.Interaction.Lib.Tests;

/// <summary>
/// Publishing through EventBusHttpTransport, built as a caller builds it from the named client.
/// </summary>
public class EventBusHttpTransportTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so Posts starts empty in every test.
    /// </summary>
    private readonly RecordingHandler _handler = new();

    private EventBusHttpTransport Create(Dictionary<string, List<string>> subscribers)
    {
        var services = new ServiceCollection();
        // Each test sets up its own service collection; ConfigurePrimaryHttpMessageHandler makes
        // the named client send through _handler.
        services.AddHttpClient(HttpClientNameConstants.EventBusHttpClient)
            .ConfigurePrimaryHttpMessageHandler(() => _handler);
        var provider = services.BuildServiceProvider();
        // "orders" is passed as the source service code; the first test expects it back as
        // SourceServiceCode.
        return new EventBusHttpTransport(
            provider.GetRequiredService<IHttpClientFactory>(),
            HttpClientNameConstants.EventBusHttpClient,
            new EventBusHttpSetting { Subscribers = subscribers },
            provider.GetRequiredService<ILogger<EventBusHttpTransport>>(),
            "orders");
    }

    private EventBusHttpMessage Received(int index) =>
        JsonSerializer.Deserialize<EventBusHttpMessage>(_handler.Posts[index].Body)!;

    [Fact]
    public async Task SendAsync_PostsTheSameEnvelopeToEveryEndpointOfTheTopic()
    {
        var id = Guid.NewGuid();
        // The data carries its own IntegrationEventId, which the envelope is expected to reuse
        // instead of a new one.
        var data = $"{{\"IntegrationEventId\":\"{id}\",\"Total\":5}}";
        var transport = Create(new() { ["order.created"] = new() { "http://a.test/in", "http://b.test/in" } });

        Assert.True(await transport.SendAsync("order.created", data, "corr-1"));

        Assert.Equal(new[] { "http://a.test/in", "http://b.test/in" }, _handler.Posts.Select(p => p.Uri));
        // Equal bodies mean both endpoints got the same id, topic, data and correlation id.
        Assert.Equal(_handler.Posts[0].Body, _handler.Posts[1].Body);
        var message = Received(0);
        Assert.Equal(id, message.IntegrationEventId);
        Assert.Equal("order.created", message.TopicName);
        Assert.Equal(data, message.Data);
        Assert.Equal("corr-1", message.CorrelationId);
        Assert.Equal("orders", message.SourceServiceCode);
    }

    [Fact]
    public async Task SendAsync_FallsBackToTheWildcardForUnlistedAndEmptyTopics()
    {
        var transport = Create(new() { ["empty"] = new(), ["*"] = new() { "http://all.test/" } });

        Assert.True(await transport.SendAsync("unlisted", "{}"));
        Assert.True(await transport.SendAsync("empty", "{}"));

        Assert.Equal(new[] { "http://all.test/", "http://all.test/" }, _handler.Posts.Select(p => p.Uri));
    }

    [Fact]
    public async Task SendAsync_SendsNothingForAnUnsubscribedOrBlankTopic()
    {
        var transport = Create(new() { ["other"] = new() { "http://a.test/" } });

        // With no matching topic and no "*" entry the send succeeds with nothing posted, while a
        // whitespace topic name fails.
        Assert.True(await transport.SendAsync("nobody.listens", "{}"));
        Assert.False(await transport.SendAsync(" ", "{}"));

        Assert.Empty(_handler.Posts);
    }

    [Fact]
    public async Task SendAsync_FailsWhenAnEndpointFailsButStillDeliversToTheOthers()
    {
        // The 500 endpoint is recorded but fails, the throwing one fails before it is recorded,
        // and the last one still gets its post.
        var transport = Create(new() { ["t"] = new() { "http://status500.test/", "http://throws.test/", "http://ok.test/" } });

        Assert.False(await transport.SendAsync("t", "{}"));

        Assert.Equal("http://ok.test/", _handler.Posts.Last().Uri);
    }

    [Fact]
    public async Task SendAsync_TakesACamelCaseIdAndGivesAFreshOneOtherwise()
    {
        var id = Guid.NewGuid();
        var transport = Create(new() { ["t"] = new() { "http://a.test/" } });

        await transport.SendAsync("t", $"{{\"integrationEventId\":\"{id}\"}}");
        // Data that is not JSON still has to produce a non-empty id.
        await transport.SendAsync("t", "not json");

        Assert.Equal(id, Received(0).IntegrationEventId);
        Assert.NotEqual(Guid.Empty, Received(1).IntegrationEventId);
    }

    [Fact]
    public async Task SendAsync_ReturnsFalseWhenCancelled()
    {
        var transport = Create(new() { ["t"] = new() { "http://a.test/" } });

        // The token is cancelled before the call; the test expects false rather than an exception.
        Assert.False(await transport.SendAsync("t", "{}", "", new CancellationToken(true)));
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public List<(string Uri, string Body)> Posts { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri!.ToString();
            // Throwing before Posts.Add means the "throws" endpoint never appears among the
            // recorded posts.
            if (uri.Contains("throws"))
                throw new HttpRequestException("connection refused");
            Posts.Add((uri, await request.Content!.ReadAsStringAsync(cancellationToken)));
            // Endpoints with "status500" in the URI are recorded but answered with 500; all others
            // get 200.
            return new HttpResponseMessage(uri.Contains("status500") ? HttpStatusCode.InternalServerError : HttpStatusCode.OK);
        }
    }
}
