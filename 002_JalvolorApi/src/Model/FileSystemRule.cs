namespace Jalvolor.Api.Model;

using global::Newtonsoft.Json;

/// <summary>
/// Represents a file-system protection rule to be serialized and sent to the driver/native library.
/// </summary>
public class FileSystemRule
{
    /// <summary>
    /// Wildcard accessMask meaning "match all file access operations".
    /// </summary>
    public const uint AccessMaskAny = 0xFFFFFFFF;

    /// <summary>
    /// Absolute file path or path pattern the rule applies to.
    /// </summary>
    [JsonProperty("filePath")]
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// File-system operation the rule governs.
    /// </summary>
    [JsonProperty("operation")]
    public FsOperation Operation { get; set; }

    /// <summary>
    /// Native file access mask (Win32 ACCESS_MASK), e.g. FILE_WRITE_DATA. Use <see cref="AccessMaskAny"/> to match any access.
    /// </summary>
    [JsonProperty("accessMask")]
    public uint AccessMask { get; set; }

    /// <summary>
    /// Action (allow/block/ask) the driver should take when the rule matches.
    /// </summary>
    [JsonProperty("action")]
    public RuleAction Action { get; set; }

    /// <summary>
    /// Optional flags to control rule behavior (recursion, wildcard handling, etc.).
    /// </summary>
    [JsonProperty("flags")]
    public RuleFlags Flags { get; set; }

    /// <summary>
    /// The application supposed to be performing the operation (e.g., executable path or package identifier).
    /// </summary>
    [JsonProperty("application")]
    public string Application { get; set; } = string.Empty;

    /// <summary>Default constructor for JSON deserialization.</summary>
    public FileSystemRule()
    {
    }
}
