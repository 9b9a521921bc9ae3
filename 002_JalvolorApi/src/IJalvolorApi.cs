namespace Jalvolor.Api;

using Constants;
using Model;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

/// <summary>
/// Public API for interacting with the ProtectionMon native component and its driver. Implementations
/// manage loading the native library, initializing the COM objects, and forwarding logs and protection events.
/// </summary>
[SupportedOSPlatform("windows")]
public interface IJalvolorApi : IDisposable
{
    /// <summary>
    /// Initializes the API by loading the native library and creating the consumer/protection monitor
    /// COM objects. Calling this method when already initialized should return <c>false</c> and/or log
    /// an error via the provided logger.
    /// </summary>
    /// <returns><c>true</c> on successful initialization, otherwise <c>false</c>.</returns>
    bool Initialize();

    /// <summary>
    /// Releases native resources and finalizes the native library. Safe to call multiple times.
    /// </summary>
    /// <returns><c>true</c> when uninitialization completed successfully, otherwise <c>false</c>.</returns>
    bool Uninitialize();

    /// <summary>
    /// Starts self-protection using the provided configuration.
    /// </summary>
    /// <param name="config">Self-protection configuration object, serialized as JSON and sent to native code.</param>
    /// <returns><c>true</c> on success, otherwise <c>false</c>.</returns>
    bool Start(SelfProtectionConfig config);

    /// <summary>
    /// Stops self-protection previously started with <see cref="Start"/>.
    /// </summary>
    /// <returns><c>true</c> on success, otherwise <c>false</c>.</returns>
    bool Stop();

    /// <summary>
    /// Event fired when the native library outputs a debug log message.
    /// Subscribers receive the severity and message text.
    /// </summary>
    [SuppressMessage("Design", "CA1003:Use generic event handler instances")]
    event Action<DebugLogSeverity, string>? OnDebugLogMessage;

    /// <summary>
    /// Event fired when a protection event (filesystem, registry or process) is reported by the driver.
    /// The native string is deserialized into the corresponding managed model type and delivered here.
    /// </summary>
    [SuppressMessage("Design", "CA1003:Use generic event handler instances")]
    event Action<ProtectionEventType, ProtectionEventBase>? OnProtectionEvent;
}
