namespace Jalvolor.Api.Model;

using global::Newtonsoft.Json;

/// <summary>
/// Identifies a process path to protect.
/// </summary>
public class ProtectedProcess
{
    /// <summary>
    /// Represents the file path or location where a protected resource or file is stored.
    /// </summary>
    [JsonProperty("path")]
    public string Path { get; set; } = string.Empty; // Path to the protected process

    /// <summary>Default constructor.</summary>
    public ProtectedProcess() { }
}
