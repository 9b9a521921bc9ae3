namespace Jalvolor.Api.Constants;

/// <summary>
/// Severity levels used when routing debug messages coming from the native library.
/// </summary>
public enum DebugLogSeverity : uint
{
    /// <summary>Trace-level diagnostic messages.</summary>
    Trace = 0,

    /// <summary>Informational messages.</summary>
    Info = 1,

    /// <summary>Warning messages.</summary>
    Warning = 2,

    /// <summary>Error-level diagnostic messages.</summary>
    Error = 4
}
