namespace Jalvolor.Api.Model;
using global::Newtonsoft.Json;

/// <summary>
/// Represents a registry protection rule. Controls access to specific registry keys and values.
/// </summary>
public class RegistryRule
{
    /// <summary>
    /// Wildcard accessMask meaning "match all registry access operations".
    /// </summary>
    public const uint AccessMaskAny = 0xFFFFFFFF;

    /// <summary>
    /// Immutable key path matched by the rule.
    /// </summary>
    [JsonProperty("keyPath")]
    public string KeyPath { get; set; } = string.Empty;         // immutable

    /// <summary>
    /// Mutable value name (optional) — empty means apply to all values.
    /// </summary>
    [JsonProperty("valueName")]
    public string ValueName { get; set; } = string.Empty; // can't be set and removed at the same time

    /// <summary>
    /// Immutable registry operation for the rule.
    /// </summary>
    [JsonProperty("operation")]
    public RegOperation Operation { get; set; }

    /// <summary>
    /// Mutable native access mask (Win32 REG_* access masks).
    /// </summary>
    [JsonProperty("accessMask")]
    public uint AccessMask { get; set; }                 // see REG_... flags

    /// <summary>
    /// Action (allow/block/ask) to take when the rule matches.
    /// </summary>
    [JsonProperty("action")]
    public RuleAction Action { get; set; }

    /// <summary>
    /// Optional behavior flags (e.g. replicate, wildcard, replacement behavior).
    /// </summary>
    [JsonProperty("flags")]
    public RuleFlags Flags { get; set; }

    /// <summary>
    /// The application supposed to be performing the operation.
    /// </summary>
    [JsonProperty("application")]
    public string Application { get; set; } = string.Empty;      // if kernel sees other - deny

    /// <summary>
    /// Data matching type used when comparing registry values (e.g., exact match or substring).
    /// </summary>
    [JsonProperty("dataMatchType")]
    public RegDataMatchType DataMatchType { get; set; }

    /// <summary>
    /// The data to match according to <see cref="DataMatchType"/>.
    /// </summary>
    [JsonProperty("dataMatch")]
    public string DataMatch { get; set; } = string.Empty;

    /// <summary>Default constructor for JSON deserialization.</summary>
    public RegistryRule() { }
}
