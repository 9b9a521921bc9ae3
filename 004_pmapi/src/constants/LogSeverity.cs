namespace pm.api.constants
{
    /// <summary>
    /// Log message severity enumeration.
    /// </summary>
    public enum LogSeverity : uint
    {
        /// <summary>
        /// Trace severity level used for very detailed diagnostic information. Exceptions, zero latency measurements and messages from StdOut/StdErr streams are triggered as trace log messages.
        /// </summary>
        Trace = 0x00,
        /// <summary>
        /// Informational severity level used for general operational messages. Measurements result may be triggered as info log message.
        /// </summary>
        Info = 0x01,
        /// <summary>
        /// Warning severity level used for non-critical issues that may require attention. This message is usually triggered when HID measurements cannot be read or when SMB watchdog cannot be located.
        /// </summary>
        Warning = 0x02,
        /// <summary>
        /// Error severity level used for critical issues that indicate a failure to operate correctly.
        /// </summary>
        Error = 0x04,
    };
}
