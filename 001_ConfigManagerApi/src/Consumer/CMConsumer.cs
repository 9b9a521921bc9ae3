/*
 * Turns a native library's COM callbacks into .NET events: the library asks getName for the
 * consumer's name, sends log lines through logMessage, and delivers events through onEvent.
 * onEvent reads the event GUID, maps it to a CMEvent, learns the payload size and then fetches the
 * UTF-16 payload with two getEventData calls, and raises OnEvent with the text. Each failure is
 * logged through OnDebugLogMessage and reaches the caller as a COMException carrying a CMResults
 * code.
 */
using ConfigManagerApi.Constants;
using ConfigManagerApi.Interfaces.Consumer;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Internal.Constants;
using System.Runtime.InteropServices;
using System.Text;

namespace ConfigManagerApi.Consumer
{
    /// <summary>
    /// The name is fixed at construction, and the two .NET events are the only state the callbacks
    /// share.
    /// </summary>
    public class CMConsumer : ICMDebugLogCallback, ICMConsumer, ICMEvents
    {
        /// <summary>
        /// Carries library log lines and this class's own diagnostics; with no subscriber they are
        /// dropped.
        /// </summary>
        public event OnDebugLogMessageDelegate? OnDebugLogMessage;
        /// <summary>
        /// Raised once for each event that is read successfully; exceptions thrown by subscribers
        /// become COM failures in onEvent.
        /// </summary>
        public event OnEventDelegate? OnEvent;

        private readonly string _consumerName = string.Empty;

        public delegate void OnDebugLogMessageDelegate(DebugLogSeverity severity, string message);
        public delegate void OnEventDelegate(CMEvent cmEvent, string eventData);

        public CMConsumer(string consumerName)
        {
            // Null and empty names both throw ArgumentNullException, so the name is never empty
            // afterwards.
            if (string.IsNullOrEmpty(consumerName))
            {
                throw new ArgumentNullException(nameof(consumerName));
            }

            _consumerName = consumerName;
        }

        /// <summary>
        /// Reads the caller's size as a 64-bit value at bufferSize. On a null buffer, or a size
        /// below the name's character count, it writes that count back and fails with
        /// CM_E_BUFFER_TOO_SMALL, so a caller can ask for the size first and then call again.
        /// </summary>
        public void getName([In] IntPtr buffer, [In][Out] IntPtr bufferSize)
        {
            if (bufferSize == IntPtr.Zero)
            {
                throw new COMException("bufferSize parameter is null", CMResults.CM_E_INVALID_PARAMETER);
            }

            ulong requiredBufferSize = (ulong)_consumerName.Length;
            ulong bufferSizeValue = (ulong)Marshal.ReadInt64(bufferSize);

            if (buffer == IntPtr.Zero || bufferSizeValue < requiredBufferSize)
            {
                // Update required buffer size
                Marshal.WriteInt64(bufferSize, (long)requiredBufferSize);

                throw new COMException($"Buffer too small. Required: {requiredBufferSize}", CMResults.CM_E_BUFFER_TOO_SMALL);
            }
            else
            {
                // Write name to buffer
                byte[] nameBytes = Encoding.Unicode.GetBytes(_consumerName);
                IntPtr bufferPtr = buffer;

                // Copies the UTF-16 bytes one at a time, so a 5-character name writes 10 bytes,
                // followed by a 2-byte zero.
                foreach (byte b in nameBytes)
                {
                    Marshal.WriteByte(bufferPtr, b);
                    bufferPtr += 1;
                }

                // Null terminate
                Marshal.WriteInt16(bufferPtr, 0);

                // Update required buffer size
                Marshal.WriteInt64(bufferSize, (long)requiredBufferSize);
            }
        }

        void ICMDebugLogCallback.logMessage(DebugLogSeverity messageSeverity, string message)
        {
            OnDebugLogMessage?.Invoke(messageSeverity, message);
        }

        void ICMEvents.onEvent(ICMEvent eventObject)
        {
            if (eventObject == null)
            {
                OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, "Received null event object in onEvent.");
                throw new COMException("Received null event object in onEvent.", CMResults.CM_E_INVALID_PARAMETER);
            }

            // First, get the event ID
            Guid eventId;
            // Non-COM exceptions are rewrapped as CM_E_FAIL so the native caller still gets an
            // HRESULT; COM exceptions keep their own code.
            try
            {
                eventObject.getEventId(out eventId);
            }
            catch (COMException e)
            {
                OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"Failed to get event ID: {CMResults.ToString(e.HResult)}");
                throw;
            }
            catch (Exception e)
            {
                OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"Failed to get event ID, exception: {e.Message}");
                throw new COMException($"Failed to get event ID: {e.Message}", CMResults.CM_E_FAIL);
            }

            // Check if this is an event we care about
            CMEvent? cmEventType = ConfigManagerApi.Internal.Constants.CMEvents.GetEventType(eventId);
            // GUIDs that GetEventType does not map are rejected before any data is read.
            if (cmEventType == null)
            {
                throw new COMException($"Unknown event type received. Event ID: {eventId}", CMResults.CM_E_INVALID_PARAMETER);
            }

            // Query the buffer size
            ulong bufferSize = 0;
            // Passes no buffer to learn the size. CM_E_BUFFER_TOO_SMALL is the expected result and
            // is swallowed; CM_E_NO_DATA and any other code are logged and rethrown.
            try
            {
                eventObject.getEventData(IntPtr.Zero, ref bufferSize);
            }
            catch (COMException comEx)
            {
                if (comEx.HResult == CMResults.CM_E_NO_DATA)
                {
                    OnDebugLogMessage?.Invoke(DebugLogSeverity.Info, $"Event has no data, CMEvent: {cmEventType?.ToString() ?? "Unknown"}");
                    throw;
                }
                else if (comEx.HResult != CMResults.CM_E_BUFFER_TOO_SMALL)
                {
                    OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"Unexpected result when querying buffer size: {CMResults.ToString(comEx.HResult)}, CMEvent: {cmEventType?.ToString() ?? "Unknown"}");
                    throw;
                }
            }
            catch (Exception e)
            {
                OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"Failed to query buffer size, exception: {e.Message}, CMEvent: {cmEventType?.ToString() ?? "Unknown"}");
                throw new COMException($"Failed to query buffer size: {e.Message}, CMEvent: {cmEventType?.ToString() ?? "Unknown"}", CMResults.CM_E_FAIL);
            }
            
            // Reached if the size query returned without reporting a size, leaving bufferSize at
            // 0.
            if (bufferSize == 0)
            {
                OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"Buffer size is zero but result is not CM_E_NO_DATA, CMEvent: {cmEventType?.ToString() ?? "Unknown"}");
                throw new COMException($"Buffer size is zero but result is not CM_E_NO_DATA, CMEvent: {cmEventType?.ToString() ?? "Unknown"}", CMResults.CM_E_INVALID_PARAMETER);
            }

            // We have buffer size --> allocate the buffer and retrieve the event data
            IntPtr buffer = Marshal.AllocHGlobal((int)((bufferSize + 1) * sizeof(char)));
            // The buffer allocated above holds the reported characters plus one terminator, so a
            // size of 10 gives (10 + 1) * 2 = 22 bytes.
            try
            {
                eventObject.getEventData(buffer, ref bufferSize);
                // After the second call, bufferSize counts characters, so exactly that many are
                // read whether or not a terminator follows.
                string eventData = Marshal.PtrToStringUni(buffer, (int)bufferSize) ?? string.Empty;

                OnDebugLogMessage?.Invoke(DebugLogSeverity.Info, $"Event received successfully, CMEvent: {cmEventType?.ToString() ?? "Unknown"}");

                // Subscribers run inside this try, so their COMExceptions are rethrown and their
                // other exceptions return to the library as CM_E_FAIL.
                OnEvent?.Invoke(cmEventType.Value, eventData);
            }
            catch (COMException comEx)
            {
                OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"Failed to get event data: {CMResults.ToString(comEx.HResult)}, CMEvent: {cmEventType?.ToString() ?? "Unknown"}");
                throw;
            }
            catch (Exception e)
            {
                OnDebugLogMessage?.Invoke(DebugLogSeverity.Error, $"Failed to handle event, exception: {e.Message}, CMEvent: {cmEventType?.ToString() ?? "Unknown"}");
                throw new COMException($"Failed to handle event: {e.Message}, CMEvent: {cmEventType?.ToString() ?? "Unknown"}", CMResults.CM_E_FAIL);
            }
            finally
            {
                // Frees the buffer on every path, including when a subscriber throws.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
