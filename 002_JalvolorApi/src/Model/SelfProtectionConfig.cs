namespace Jalvolor.Api.Model;

using global::Newtonsoft.Json;

/// <summary>
/// Configuration supplied to the native self-protection module describing protected resources and behavior.
/// </summary>
public class SelfProtectionConfig
{
    /// <summary>
    /// Working directory to store the incoming (for now) and outgoing (future versions) traces.
    /// </summary>
    [JsonProperty("workDirectory")]
    public required string WorkDirectory { get; set; }

    /// <summary>
    /// List of filesystem rules to protect this process from.
    /// </summary>
    [JsonProperty("fileSystemRules", NullValueHandling = NullValueHandling.Ignore)]
    public List<FileSystemRule>? FileSystemRules { get; set; }

    /// <summary>
    /// List of registry rules to protect this process from.
    /// </summary>
    [JsonProperty("protectedRegistryLocations", NullValueHandling = NullValueHandling.Ignore)]
    public List<RegistryRule>? RegistryRules { get; set; }

    /// <summary>
    /// Processes that are being protected.
    /// </summary>
    [JsonProperty("protectedProcesses")]
    public List<ProtectedProcess> ProtectedProcesses { get; set; } = []; // protect this process from image loads, terminations, read, write of its memory

    /// <summary>
    /// Activity log verbosity level. Valid values: "blocked-only" (default), "allowed+blocked".
    /// </summary>
    [JsonProperty("activityLogVerbosity")]
    public string ActivityLogVerbosity { get; set; } = "blocked-only";
}
