using NLog;
using pm.api.constants;
using pm.api.interfaces;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace pm.api.impl
{
    /// <summary>
    /// Implementation of IPmEvents COM interface. This serves as callback mechanism for library to communicate with consumer.
    /// </summary>
    public class PmEventsImpl : IPmEvents
    {
        #region Private Fields
        readonly ILogger? _logger;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="logger">Optional NLog.ILogger used when exception occurs for logging purpose</param>
        public PmEventsImpl(ILogger? logger = null)
        {
            _logger = logger;
        }
        #endregion

        #region IPmEvents Methods 
        /// @copydoc IPmEvents.OnEvent
        public void onEvent([In, MarshalAs(UnmanagedType.Interface)] IPmEvent eventObject)
        {
            // A null argument is reported to the library as an invalid-parameter HRESULT instead
            // of a managed exception.
            if (eventObject is null)
            {
                throw new COMException("Invalid parameter: eventObject", HRESULT.PM_E_INVALID_PARAM);
            }

            Guid eventId = Guid.Empty;
            string eventData;

            try
            {
                eventObject.getEventId(ref eventId);
            }
            catch (COMException e)
            {
                _logger?.Warn(e, $"Failed to get event id from event object. hResult={e.ErrorCode}");
                // The original HRESULT is rethrown unchanged so the library sees its own code.
                throw;
            }
            catch (Exception e)
            {
                _logger?.Warn(e, "Failed to get event id from event object. Unknown exception: " + e.Message);
                // Exceptions other than COMException are mapped to PM_E_FAIL so the library always
                // receives an HRESULT in the PM facility.
                throw new COMException("Failed to get event id. Unknown error", HRESULT.PM_E_FAIL);
            }

            eventData = readEventData(eventObject);
            // Empty data is passed on as an empty string, never null.
            internalOnPmEvent(eventId, eventData ?? string.Empty);
        }
        #endregion

        #region Support Functions
        /// <summary>
        /// Support function used to read event data from event object.
        /// </summary>
        /// <param name="eventObject">COM object implementing IPmEvent interface</param>
        /// <returns>Returns a string in case of success or empty string when no data was available.</returns>
        /// <exception cref="COMException">Thrown when data cannot be read.</exception>
        private string readEventData(IPmEvent eventObject)
        {
            UInt64 dataLength = 0;
            int bufferSize;
            IntPtr buffer;

            try
            {
                // This is a size query with a null buffer. The expected answer is
                // PM_E_BUFFER_TOO_SMALL, with dataLength set to the required length.
                eventObject.getEventData(IntPtr.Zero, ref dataLength);
            }
            catch (COMException e)
            {
                // PM_E_NO_DATA ends the read with an empty string and no second call.
                if (e.HResult == HRESULT.PM_E_NO_DATA)
                {
                    _logger?.Debug("Received event with no data");
                    return string.Empty; // No data available, return empty string
                }
                else if (e.HResult != HRESULT.PM_E_BUFFER_TOO_SMALL)
                {
                    _logger?.Error($"Unexpected HRESULT code when trying to get event data: {e.HResult}");
                    throw;
                }
            }
            catch (Exception e)
            {
                _logger?.Error(e, "Unexpected exception when reading event data");
                throw new COMException("Failed to retrieve event data", HRESULT.PM_E_FAIL);
            }

            // Allocates two bytes per character plus a two-byte terminator. For example,
            // dataLength 10 gives 22 bytes.
            bufferSize = (int)(dataLength + 1) * 2;
            buffer = Marshal.AllocHGlobal(bufferSize);

            try
            {
                //Clear a buffer
                for (int i = 0; i < bufferSize; i++)
                {
                    Marshal.WriteByte(buffer, i, 0);
                }

                eventObject.getEventData(buffer, ref dataLength);
                // Reads up to the first zero character, which the buffer clearing guarantees
                // exists.
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                // Runs even when the second getEventData call throws, so the buffer is never
                // leaked.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Internal callback for library events.
        /// </summary>
        /// <param name="eventId">Unique event identifier as GUID</param>
        /// <param name="eventData">String containing event data serialized as JSON</param>
        protected virtual void internalOnPmEvent([In] Guid eventId, [In] string eventData)
        {
            //Empty, no implementation here.
        }
        #endregion
    }
}
