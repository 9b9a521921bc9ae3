using pm.api.constants;
using System;
using System.Threading.Tasks;

namespace pm.api
{
    /// <summary>
    /// Proactive-monitor API interface managing library initialization, configuration and
    /// event handling.
    /// </summary>
    public interface IPmApi
    {
        /// <summary>
        /// Delegate for library event callback.
        /// </summary>
        /// <param name="eventId">Unique event identifier as GUID</param>
        /// <param name="eventData">String containing event data serialized as JSON</param>
        public delegate void PmEventDelegate(Guid eventId, string eventData);

        /// <summary>
        /// Delegate for library debug log message.
        /// </summary>
        /// <param name="severity">Log message severity</param>
        /// <param name="message">Log message</param>
        public delegate void PmDebugLogDelegate(LogSeverity severity, string message);

        /// <summary>
        /// Event triggered when library publishes new event.
        /// </summary>
        event PmEventDelegate OnPmEvent;

        /// <summary>
        /// Event triggered when library publishes new debug log message.
        /// </summary>
        event PmDebugLogDelegate OnDebugLogMessage;

        /// <summary>
        /// Loads the library and initializes it.
        /// </summary>
        /// <param name="paramsJson">JSON string with initialization parameters</param>
        /// <returns>Returns true if operation was successful, false otherwise</returns>
        Task<bool> InitializeAsync(string paramsJson);

        /// <summary>
        /// Passes configuration to the library.
        /// </summary>
        /// <param name="configJson">JSON configuration string</param>
        /// <returns>Returns true if operation was successful, false otherwise</returns>
        Task<bool> ConfigureAsync(string configJson);

        /// <summary>
        /// Starts library measurement.
        /// </summary>
        /// <returns>Returns true if operation was successful, false otherwise</returns>
        Task<bool> StartAsync();

        /// <summary>
        /// Stops library measurement.
        /// </summary>
        /// <returns>Returns true if operation was successful, false otherwise</returns>
        Task<bool> StopAsync();

        /// <summary>
        /// Uninitializes the library and unloads it.
        /// </summary>
        /// <returns>Returns true if operation was successful, false otherwise</returns>
        Task<bool> UninitializeAsync();
    }
}
