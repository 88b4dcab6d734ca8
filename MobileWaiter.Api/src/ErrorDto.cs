/*
 * Error body as JSON, holding a code and a message.
 */
using System.Text.Json.Serialization;

namespace MobileWaiter.Api;

public sealed record ErrorDto(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string Message);
