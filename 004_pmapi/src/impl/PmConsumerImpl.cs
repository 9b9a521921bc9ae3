using NLog;
using pm.api.constants;
using pm.api.interfaces;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace pm.api.impl
{
    /// <summary>
    /// Implementation of IPmConsumer, IPmEvents and IPmDebugLogCallback COM interfaces. This class
    /// is used by proactive-monitor API to communicate with library.
    /// </summary>
    [ComVisible(true)]
    public class PmConsumerImpl : PmEventsImpl, IPmConsumer, IPmDebugLogCallback
    {
        #region Delegates
        /// <summary>
        /// Delegate for library event callback.
        /// </summary>
        /// <param name="eventId">Unique event identifier as GUID</param>
        /// <param name="eventData">String containing event data serialized as JSON</param>
        public delegate void OnPmEventReceived(Guid eventId, string eventData);

        /// <summary>
        /// Delegate for library debug log message.
        /// </summary>
        /// <param name="severity">Log message severity</param>
        /// <param name="message">Log message</param>
        public delegate void OnPmDebugLogMessage(LogSeverity severity, string message);
        #endregion

        #region Events

        /// <summary>
        /// Event triggered when library publish new event.
        /// </summary>
        public event OnPmEventReceived? OnPmEvent;

        /// <summary>
        /// Event triggered when library publish new log message.
        /// </summary>
        public event OnPmDebugLogMessage? OnDebugLogMessage;
        #endregion

        #region Private Fields
        readonly string _consumerName = string.Empty;
        #endregion

        #region Constructor / Destructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="consumerName">Consumer name, this name must be unique otherwise library initialization may fails.</param>
        /// <param name="logger">Optional NLog.ILogger used when exception occurs for logging purpose</param>
        public PmConsumerImpl(string consumerName, ILogger? logger = null) : base(logger)
        {
            // Checked again here because this class is public and can be built without PmApi.
            if (string.IsNullOrEmpty(consumerName))
            {
                throw new ArgumentNullException(nameof(consumerName));
            }

            _consumerName = consumerName;
        }
        #endregion

        #region IPmConsumer methods
        /// @copydoc IPmConsumer.getName
        public void getName([In] nint buffer, [In, Out, MarshalAs(UnmanagedType.U8)] ref ulong bufferSize)
        {
            // Counted in characters plus one for the terminator. For example, "abc" gives 4.
            ulong requiredSize = (ulong)_consumerName.Length + 1;

            if (bufferSize < requiredSize)
            {
                bufferSize = requiredSize;
                // The required size is written back before throwing, so the caller can retry with
                // a larger buffer.
                throw new COMException($"Buffer too small. Required: {requiredSize}", HRESULT.PM_E_BUFFER_TOO_SMALL);
            }

            // Checked after the size check, so a null buffer with too small a size still reports
            // the required size.
            if (buffer == IntPtr.Zero)
            {
                throw new COMException("buffer is NULL", HRESULT.PM_E_INVALID_PARAM);
            }

            // Copy unicode data to native buffer (null-terminated)
            byte[] unicodeBytes = Encoding.Unicode.GetBytes(_consumerName);
            Marshal.Copy(unicodeBytes, 0, buffer, unicodeBytes.Length);
            // Writes a 16-bit zero directly after the UTF-16 bytes. For example, "abc" is 6 bytes
            // of data plus 2 bytes of terminator.
            Marshal.WriteInt16(buffer + unicodeBytes.Length, 0); // Write null terminator
            bufferSize = requiredSize;
        }

        /// @copydoc IPmDebugLogCallback.logMessage
        public void logMessage([In, MarshalAs(UnmanagedType.U4)] LogSeverity messageSeverity, [In, MarshalAs(UnmanagedType.LPWStr)] string message)
        {
            internalLogMessage(messageSeverity, message);
        }
        #endregion

        #region Support Functions
        /// @copydoc PmEventsImpl.internalOnPmEvent
        protected override void internalOnPmEvent([In] Guid eventId, [In] string eventData)
        {
            // Raised on the library's callback thread.
            OnPmEvent?.Invoke(eventId, eventData);
        }

        /// <summary>
        /// Internal callback for log messages.
        /// </summary>
        /// <param name="messageSeverity">Log message severity</param>
        /// <param name="message">Log message</param>
        protected virtual void internalLogMessage(LogSeverity messageSeverity, string message)
        {
            OnDebugLogMessage?.Invoke(messageSeverity, message);
        }
        #endregion
    }
}
