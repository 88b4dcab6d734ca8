/*
 * Records carrying device pairing, PIN login and new-customer data as JSON, each property bound to
 * a fixed camelCase field name through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace MobileWaiter.Api;

public sealed record PairRequest(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("deviceName")] string DeviceName);

public sealed record PairResponse(
    [property: JsonPropertyName("deviceKey")] string DeviceKey,
    [property: JsonPropertyName("terminal")] string Terminal);

public sealed record PinRequest(
    [property: JsonPropertyName("pin")] string Pin);

public sealed record NewCustomerRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("cardNumber")] string? CardNumber);

/// <summary>
/// The login reply pairs a token with a UserDto, so the JSON shape of the user follows that type.
/// </summary>
public sealed record LoginResponse(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("user")] UserDto User);
