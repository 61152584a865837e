using System.Collections.Generic;

namespace Evtelio.EventBus.Lib.Settings;

/// <summary>
/// Settings of the HTTP event bus transport.
/// </summary>
public class EventBusHttpSetting
{
    /// <summary>
    /// Topic name to the HTTP endpoints subscribed to it; the "*" entry serves topics without endpoints of their own.
    /// </summary>
    public Dictionary<string, List<string>> Subscribers { get; set; } = new();
}
