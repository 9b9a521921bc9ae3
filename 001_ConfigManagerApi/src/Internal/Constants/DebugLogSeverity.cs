/*
 * Severity bits; Trace is zero, so it sets no bit.
 */
namespace ConfigManagerApi.Internal.Constants
{
    [Flags]
    public enum DebugLogSeverity : uint
    {
        Trace   = 0,
        Info    = 1,
        Warning = 2,
        Error   = 4
    }
}
