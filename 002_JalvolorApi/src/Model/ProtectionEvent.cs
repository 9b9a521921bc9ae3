namespace Jalvolor.Api.Model;

using global::Newtonsoft.Json;

/// <summary>
/// Contains information about a file relevant to filtering operations.
/// </summary>
public class FileInfo
{
    /// <summary>
    /// Path to the file as observed by ProtectionMon.
    /// </summary>
    [JsonProperty("path")]
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// MD5 hash of the file.
    /// </summary>
    [JsonProperty("md5")]
    public string Md5 { get; set; } = string.Empty;

    /// <summary>
    /// SHA1 hash of the file.
    /// </summary>
    [JsonProperty("sha1")]
    public string Sha1 { get; set; } = string.Empty;

    /// <summary>
    /// SHA256 hash of the file.
    /// </summary>
    [JsonProperty("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>
    /// Creates a new <see cref="FileInfo"/> instance.
    /// </summary>
    public FileInfo() { }
}

/// <summary>
/// Contains information about a process.
/// </summary>
public class ProcessInfo
{
    /// <summary>
    /// PID of the process.
    /// </summary>
    [JsonProperty("processId")]
    public uint ProcessId { get; set; }

    /// <summary>
    /// PID of the parent process.
    /// </summary>
    [JsonProperty("parentProcessId")]
    public uint ParentProcessId { get; set; }

    /// <summary>
    /// Command line arguments of the process.
    /// </summary>
    [JsonProperty("cmdLine")]
    public string CommandLine { get; set; } = string.Empty;

    /// <summary>
    /// SID of the user running the process (stringized form).
    /// </summary>
    [JsonProperty("userSid")]
    public string UserSid { get; set; } = string.Empty;

    /// <summary>
    /// User running the process.
    /// </summary>
    [JsonProperty("userName")]
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Information about the process image file.
    /// </summary>
    [JsonProperty("image")]
    public FileInfo Image { get; set; } = new FileInfo();

    /// <summary>
    /// Creates a new <see cref="ProcessInfo"/> instance.
    /// </summary>
    public ProcessInfo() { }
}

/// <summary>
/// Base class for all protection events delivered by ProtectionMon.
/// </summary>
public class ProtectionEventBase
{
    /// <summary>
    /// Original action taken by the process (the native API being called).
    /// Values depend on the operation type.
    /// </summary>
    [JsonProperty("action")]
    public uint Action { get; set; }

    /// <summary>
    /// Operation type that triggered the event.
    /// </summary>
    [JsonProperty("operation")]
    public uint Operation { get; set; }

    /// <summary>
    /// Requested access mask or flags relevant to the request.
    /// </summary>
    [JsonProperty("requestedAccess")]
    public uint RequestedAccess { get; set; }

    /// <summary>
    /// Event timestamp in milliseconds since Unix Epoch (UTC).
    /// </summary>
    [JsonProperty("timestamp")]
    public long Timestamp { get; set; }

    /// <summary>
    /// Information about the process that triggered the event.
    /// </summary>
    [JsonProperty("source")]
    public ProcessInfo Source { get; set; } = new ProcessInfo();

    /// <summary>
    /// Creates a new <see cref="ProtectionEventBase"/> instance.
    /// </summary>
    public ProtectionEventBase() { }
}

/// <summary>
/// Represents a file-system related protection event (create/delete/rename/write/etc).
/// </summary>
public class FsProtectionEvent : ProtectionEventBase
{
    /// <summary>
    /// Path to the affected file or directory.
    /// </summary>
    [JsonProperty("targetPath")]
    public string TargetPath { get; set; } = string.Empty;

    /// <summary>
    /// Flags describing the path (e.g. directory, remote path, exists).
    /// </summary>
    [JsonProperty("pathFlags")]
    public uint PathFlags { get; set; }

    /// <summary>
    /// Creates a new <see cref="FsProtectionEvent"/> instance.
    /// </summary>
    public FsProtectionEvent() { }
}

/// <summary>
/// Represents a process protection event (create/terminate/access).
/// </summary>
public class ProcessProtectionEvent : ProtectionEventBase
{
    /// <summary>
    /// Target process (for non-creation events).
    /// </summary>
    [JsonProperty("target")]
    public ProcessInfo Target { get; set; } = new ProcessInfo();

    /// <summary>
    /// Caller/parent process information.
    /// </summary>
    [JsonProperty("caller")]
    public ProcessInfo Caller { get; set; } = new ProcessInfo();

    /// <summary>
    /// Creates a new <see cref="ProcessProtectionEvent"/> instance.
    /// </summary>
    public ProcessProtectionEvent() { }
}

/// <summary>
/// Represents a registry-related protection event (key/value create/delete/set/query).
/// </summary>
public class RegistryProtectionEvent : ProtectionEventBase
{
    /// <summary>
    /// Registry transaction callback class (native enum as uint).
    /// </summary>
    [JsonProperty("notifyClass")]
    public uint NotifyClass { get; set; }

    /// <summary>
    /// Full path to the key involved in the event.
    /// </summary>
    [JsonProperty("keyPath")]
    public string KeyPath { get; set; } = string.Empty;

    /// <summary>
    /// Name of the value if applicable.
    /// </summary>
    [JsonProperty("valueName")]
    public string ValueName { get; set; } = string.Empty;

    /// <summary>
    /// New name for renamed keys (if applicable).
    /// </summary>
    [JsonProperty("newKeyName")]
    public string NewKeyName { get; set; } = string.Empty;

    /// <summary>
    /// Value type for value-related operations (registry value type).
    /// </summary>
    [JsonProperty("valueType")]
    public uint ValueType { get; set; }

    /// <summary>
    /// Size of the value data if applicable.
    /// </summary>
    [JsonProperty("valueDataSize")]
    public ulong ValueDataSize { get; set; }

    /// <summary>
    /// Security information flags for security set/query.
    /// </summary>
    [JsonProperty("securityInformation")]
    public uint SecurityInformation { get; set; }

    /// <summary>
    /// Key information class for key set/query.
    /// </summary>
    [JsonProperty("keySetInformationClass")]
    public uint KeySetInformationClass { get; set; }

    /// <summary>
    /// Hive file path for hive load/unload/replace.
    /// </summary>
    [JsonProperty("hiveFilePath")]
    public string HiveFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Creates a new <see cref="RegistryProtectionEvent"/> instance.
    /// </summary>
    public RegistryProtectionEvent() { }
}
