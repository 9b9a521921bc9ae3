namespace Jalvolor.Api.Consumer;

using Constants;
using global::Newtonsoft.Json;
using Interfaces;
using Model;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

// This is the COM interface implementation of IProtectionMonConsumer and IProtectionEventCallback.

/// <summary>
/// COM-visible consumer implementation that receives debug logs and protection events from the native ProtectionMon library.
/// </summary>
[SupportedOSPlatform("windows")]
[ClassInterface(ClassInterfaceType.None)]
public class ProtectionMonConsumer : ProtectionMonDebugLogCallback, IProtectionMonConsumer, IProtectionEventCallback
{
    /// <summary>
    /// The name of the consumer, provided by the user, to be passed to ProtectionMon native library.
    /// </summary>
    private readonly string _consumerName;

    /// <summary>
    /// Delegate invoked when a protection event is received.
    /// </summary>
    /// <param name="eventType">The native event type.</param>
    /// <param name="protectionEvent">The managed protection event instance.</param>
    public delegate void OnProtectionEventReceived(ProtectionEventType eventType, ProtectionEventBase protectionEvent);

    /// <summary>
    /// Delegate invoked for debug/log messages from the native library.
    /// </summary>
    /// <param name="severity">Severity level of the message.</param>
    /// <param name="message">The message text.</param>
    public delegate void OnProtectionMonDebugLogMessage(DebugLogSeverity severity, string message);

    /// <summary>
    /// Raised when a debug log message is received from the native library.
    /// </summary>
    public event OnProtectionMonDebugLogMessage? OnDebugLogMessage;

    /// <summary>
    /// Raised when an <see cref="IProtectionEvent"/> is received and successfully deserialized.
    /// </summary>
    public event OnProtectionEventReceived? OnProtectionEvent;

    /// <summary>
    /// Creates a consumer with the given name.
    /// </summary>
    /// <param name="consumerName">The consumer name passed to the native library. Must not be null or empty.</param>
    public ProtectionMonConsumer(string consumerName)
    {
        // getName relies on a non-empty name, so native code never receives an empty consumer
        // name.
        ArgumentException.ThrowIfNullOrEmpty(consumerName);
        _consumerName = consumerName;
    }

    /// <summary>
    /// Copies the consumer name into the provided buffer for native code consumption.
    /// </summary>
    /// <param name="buffer">Output buffer pointer where the UTF-16 string will be written.</param>
    /// <param name="bufferSize">On input, the number of 16-bit units available at <paramref name="buffer"/>.
    /// On successful copy this receives the number of 16-bit units written. If the buffer is too small, this
    /// receives the required size in 16-bit units and a <see cref="COMException"/> with <see cref="JalvolorResults.E_BUFFER_TOO_SMALL"/>
    /// is thrown.</param>
    /// <exception cref="COMException">Thrown with HRESULT <see cref="JalvolorResults.E_BUFFER_TOO_SMALL"/> when the buffer is too small.</exception>
    public void getName([In] nint buffer, [MarshalAs(UnmanagedType.U8), In, Out] ref ulong bufferSize)
    {
        // The length counts UTF-16 code units with no terminator, e.g. "agent" gives 5 units,
        // which is 10 bytes copied.
        var required = (ulong)_consumerName.Length; // number of UTF-16 code units

        // Buffer too small or no buffer provided
        if (buffer == nint.Zero || bufferSize < required)
        {
            // Inform caller of required size (in chars)
            bufferSize = required;
            // A null buffer is reported the same way as a buffer that is too small, so native code
            // can ask for the size first and then call again with a buffer.
            throw new COMException($"Buffer too small. Required: {required} chars", JalvolorResults.E_BUFFER_TOO_SMALL);
        }

        // Copy UTF-16
        if (required > 0)
        {
            // Encoding.Unicode produces two bytes per code unit, so bytes.Length is always 2 *
            // required, which fits the buffer checked above.
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(_consumerName); // UTF-16LE
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
        }

        // Report chars written
        bufferSize = required;
    }

    /// <summary>
    /// Protected override that forwards log messages to subscribers of <see cref="OnDebugLogMessage"/>.
    /// </summary>
    /// <param name="messageSeverity">Severity of the debug log message.</param>
    /// <param name="message">Text of the debug log message.</param>
    /// <returns><c>true</c> in all cases; subscriber errors are swallowed.</returns>
    protected override bool internalLogMessage(DebugLogSeverity messageSeverity, string message)
    {
        // The handler list is copied to a local first so that a subscriber leaving between the
        // null check and the call cannot cause a null invoke.
        var debugLogMessage = OnDebugLogMessage;
        if (debugLogMessage is null)
        {
            // Returns true even with no subscriber, so the base callback never turns an unheard
            // message into E_FAIL.
            return true;
        }

        try
        {
            debugLogMessage(messageSeverity, message);
        }
        catch
        {
            /* swallow errors */
        }

        return true;
    }

    /// <summary>
    /// Handle native callback invoked when a protection event is raised by the ProtectionMon native component.
    /// </summary>
    /// <param name="protectionEvent">The protection event object received from native code.</param>
    public void onProtectionEvent(IProtectionEvent protectionEvent)
    {
        // Nothing is allowed to escape this method; any failure drops the event silently rather
        // than returning an error to native code.
        try
        {
            // Retrieve native event type.
            protectionEvent.getEventType(out var eventType);

            // Determine required buffer size.
            ulong requiredSize = 0;
            try
            {
                // This probe call with no buffer is expected to fail with E_BUFFER_TOO_SMALL while
                // setting requiredSize; any other COM error escapes to the outer catch and the
                // event is dropped.
                protectionEvent.getEventData(nint.Zero, ref requiredSize);
            }
            catch (COMException ex) when (ex.ErrorCode == JalvolorResults.E_BUFFER_TOO_SMALL)
            {
                // Expected; requiredSize now holds the number of 16-bit units required.
            }

            // Validate size.
            if (requiredSize == 0 || requiredSize > int.MaxValue)
            {
                // Nothing to read.
                return;
            }

            // Buffer length is in 16-bit units (UTF-16). Allocate twice that many bytes.
            var charsRequired = (int)requiredSize;

            // Allocate unmanaged buffer.
            var unmanagedBuffer = Marshal.AllocHGlobal((nint)(charsRequired * 2L));
            // Sizes above int.MaxValue are rejected first, so doubling the unit count into a
            // 64-bit byte size cannot overflow, e.g. 300 units becomes 600 bytes.
            string jsonString;
            try
            {
                // Retrieve event data.
                protectionEvent.getEventData(unmanagedBuffer, ref requiredSize);

                // Convert data to string using the number of UTF-16 code units returned in requiredSize.
                var charsRead = (int)Math.Min(requiredSize, (ulong)charsRequired);
                // The length is capped at the allocated size, so a returned length larger than the
                // buffer cannot cause a read past the allocation.
                jsonString = Marshal.PtrToStringUni(unmanagedBuffer, charsRead) ?? string.Empty;
            }
            finally
            {
                // The buffer is freed even if getEventData throws, and before deserialization,
                // which works only on the managed copy.
                Marshal.FreeHGlobal(unmanagedBuffer);
            }

            // Manually deserialize based on event type.
            ProtectionEventBase? managedEvent = eventType switch
            {
                ProtectionEventType.FilesystemBlock => JsonConvert.DeserializeObject<FsProtectionEvent>(jsonString),
                ProtectionEventType.ProcessBlock => JsonConvert.DeserializeObject<ProcessProtectionEvent>(jsonString),
                ProtectionEventType.RegistryBlock => JsonConvert.DeserializeObject<RegistryProtectionEvent>(jsonString),
                _ => null,
            };

            // Unknown event types and JSON that deserializes to null are dropped without raising
            // the event.
            if (managedEvent is not null)
            {
                // Propagate the event to the application.
                OnProtectionEvent?.Invoke(eventType, managedEvent);
            }
        }
        catch
        {
            // Swallow unexpected errors to avoid unmanaged-managed exception propagation.
        }
        finally
        {
            // The reference to the event is released here so the native object is not kept alive
            // until garbage collection; the event is never used after this method returns.
            if (protectionEvent is not null && Marshal.IsComObject(protectionEvent))
            {
                try
                {
                    Marshal.FinalReleaseComObject(protectionEvent);
                }
                catch
                {
                }
            }
        }
    }
}
