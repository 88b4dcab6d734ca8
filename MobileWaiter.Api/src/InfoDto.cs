/*
 * Terminal info as JSON: the terminal, a version string and an integer API version.
 */
using System.Text.Json.Serialization;

namespace MobileWaiter.Api;

public sealed record InfoDto(
    [property: JsonPropertyName("terminal")] string Terminal,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("apiVersion")] int ApiVersion);
