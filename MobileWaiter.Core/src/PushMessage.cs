/*
 * Holds one push notification for a device: recipient, title, body, kind and an optional order or
 * reserve identifier.
 */
using System;

namespace MobileWaiter.Core;

/// <summary>
/// Push-сообщение для устройства.
/// </summary>
public sealed class PushMessage
{
    public string To { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string Kind { get; init; } = "";
    /// <summary>
    /// Both ids are nullable, so a message may point to an order, a reserve, or neither.
    /// </summary>
    public Guid? OrderId { get; init; }
    public Guid? ReserveId { get; init; }
}
