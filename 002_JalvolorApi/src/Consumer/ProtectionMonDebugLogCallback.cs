namespace Jalvolor.Api.Consumer;

using Constants;
using Interfaces;
using System.Runtime.InteropServices;

/// <summary>
/// COM-visible debug log callback used by the native ProtectionMon library.
/// </summary>
public class ProtectionMonDebugLogCallback : IProtectionMonDebugLogCallback
{
    /// <summary>
    /// COM entry point invoked by native code to deliver a debug log message.
    /// </summary>
    /// <param name="messageSeverity">Severity of the log message.</param>
    /// <param name="message">Message text provided by the native library.</param>
    /// <remarks>
    /// This method implements the <see cref="IProtectionMonDebugLogCallback.logMessage"/> interface method. It delegates
    /// processing to <see cref="internalLogMessage"/> and converts a <c>false</c> result into a <see cref="COMException"/>
    /// with <see cref="JalvolorResults.E_FAIL"/>.
    /// </remarks>
    public void logMessage([MarshalAs(UnmanagedType.U4)][In] DebugLogSeverity messageSeverity, [MarshalAs(UnmanagedType.LPWStr)][In] string message)
    {
        // Derived classes decide the outcome; this base returns false, so without an override
        // every message comes back to native code as E_FAIL.
        if (!internalLogMessage(messageSeverity, message))
        {
            // The message text is placed in the exception, so whatever native code logged also
            // appears in the COM error description.
            throw new COMException($"Failed to log message {message} with {messageSeverity} severity.", JalvolorResults.E_FAIL);
        }
    }

    /// <summary>
    /// Internal helper that performs the actual log handling. Override in derived adapters to route messages.
    /// </summary>
    /// <param name="messageSeverity">Severity of the message.</param>
    /// <param name="message">Message text.</param>
    /// <returns><c>true</c> when the message was handled; otherwise <c>false</c>.</returns>
    protected virtual bool internalLogMessage(DebugLogSeverity messageSeverity, string message) => false;
}
