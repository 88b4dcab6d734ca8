/*
 * Request bodies for creating an order, adding items and paying, each property bound to a fixed
 * JSON field name; item and payment entries use Core model types.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MobileWaiter.Core.Model;

namespace MobileWaiter.Api;

public sealed record CreateOrderRequest(
    [property: JsonPropertyName("tableId")] Guid TableId,
    [property: JsonPropertyName("guestsCount")] int GuestsCount);

public sealed record AddItemsRequest(
    [property: JsonPropertyName("items")] List<NewOrderItem> Items,
    [property: JsonPropertyName("revision")] string? Revision,
    [property: JsonPropertyName("send")] bool Send);

/// <summary>
/// SkipMarks defaults to false when the constructor is called without it.
/// </summary>
public sealed record PayRequest(
    [property: JsonPropertyName("payments")] List<NewPayment> Payments,
    [property: JsonPropertyName("revision")] string? Revision,
    [property: JsonPropertyName("skipMarks")] bool SkipMarks = false);
