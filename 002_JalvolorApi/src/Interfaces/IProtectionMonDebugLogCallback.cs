/*
 * Declares an IUnknown-based COM interface whose one method takes a severity, marshaled as an
 * unsigned 32-bit integer, and a UTF-16 message string.
 */
using System.Runtime.InteropServices;
using Jalvolor.Api.Constants;

namespace Jalvolor.Api.Interfaces;

[ComImport]
[ComVisible(true)]
[Guid("50726F74-4D6F-6E49-6E74-668B77F10BD4")]
[InterfaceType (ComInterfaceType.InterfaceIsIUnknown)]
public interface IProtectionMonDebugLogCallback
{
    void logMessage(
        [In][MarshalAs(UnmanagedType.U4)] DebugLogSeverity messageSeverity,
        [In][MarshalAs(UnmanagedType.LPWStr)] string message);
}
