/*
 * Reads EventBusHttpSetting from the JSON file named by the first argument, registers console
 * logging at Debug level and the named event bus HTTP client, then builds EventBusHttpTransport
 * from the provider's client factory and logger with "publish-example" as its source code. It
 * sends the topic and data from the next two arguments and prints the transport name with the
 * outcome.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Evtelio.EventBus.Lib.Settings;
using Evtelio.Interaction.Lib.Definitions;
using Evtelio.Interaction.Lib.EventBusHttp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// The caller's part: registers the named event bus client, builds the transport and publishes one event.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: Publish <settings.json> <topicName> <eventData> [correlationId]");
    return 1;
}

var setting = JsonSerializer.Deserialize<EventBusHttpSetting>(File.ReadAllText(args[0]))!;
var services = new ServiceCollection();
services.AddLogging(logging => logging.AddConsole().SetMinimumLevel(LogLevel.Debug));
services.AddHttpClient(HttpClientNameConstants.EventBusHttpClient);

bool success;
string transportName;
// The transport name and send result are taken inside this block because disposing the provider
// also disposes the factory and logger the transport uses.
using (var provider = services.BuildServiceProvider())
{
    var transport = new EventBusHttpTransport(
        provider.GetRequiredService<IHttpClientFactory>(),
        HttpClientNameConstants.EventBusHttpClient,
        setting,
        provider.GetRequiredService<ILogger<EventBusHttpTransport>>(),
        "publish-example");
    transportName = transport.TransportName;
    // Without a fourth argument the correlation id is an empty string.
    success = await transport.SendAsync(args[1], args[2], args.Length > 3 ? args[3] : "");
}

Console.WriteLine($"{transportName}: send {(success ? "succeeded" : "failed")}");
// Exit code 0 means the send returned true; 1 means failure, as for too few arguments.
return success ? 0 : 1;
