using Newtonsoft.Json;

namespace ConfigManagerApi.Model;

/// <summary>
/// Serialized to JSON for the native initialize call. Required.Always makes serialization fail if
/// any member is null.
/// </summary>
public record ConfigManagerInitializeParams
{
    /// <summary>
    /// MUST. Work directory path of the solution.
    /// Example: "c:/programdata/app"
    /// </summary>
    [JsonProperty("workDirectoryPath", Required = Required.Always)]
    public required string WorkDirectoryPath { get; init; }

    /// <summary>
    /// MUST. User id associated with the device.
    /// Example: "001"
    /// </summary>
    [JsonProperty("userId", Required = Required.Always)]
    public required string UserId { get; init; }

    /// <summary>
    /// MUST. Tenant specific ID.
    /// Example: "headoffice"
    /// </summary>
    [JsonProperty("tenantId", Required = Required.Always)]
    public required string TenantId { get; init; }

    /// <summary>
    /// MUST. Device name.
    /// Example: "PC7645"
    /// </summary>
    [JsonProperty("deviceId", Required = Required.Always)]
    public required string DeviceId { get; init; }
}
