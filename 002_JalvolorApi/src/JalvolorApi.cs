namespace Jalvolor.Api;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Constants;
using Consumer;
using global::Newtonsoft.Json;
using Interfaces;
using Interop;
using Model;
using NLog;
using usl.com;
using usl.library_loader;

/// <summary>
/// C# wrapper around ProtectionMon device driver via JALVOLOR helper COM singleton component
/// </summary>
[SuppressMessage("Minor Code Smell", "S1066:Mergeable if statements should be combined")]
[SupportedOSPlatform("windows")]
public sealed class JalvolorApi : IJalvolorApi
{
    /// <summary>
    /// Optional NLog logger used to emit diagnostics.
    /// </summary>
    private readonly ILogger? _logger;

    /// <summary>
    /// The name of the loadable library (PE file name) that contains the COM component implementation of ProtectionMon Helper.
    /// </summary>
    private readonly string _libraryFileName;

    /// <summary>
    /// Consumer instance exposed via COM that will be supplied to the native library.
    /// </summary>
    private readonly ProtectionMonConsumer _consumer;

    /// <summary>
    /// Thread synchronization.
    /// </summary>
    private readonly object _lockObject = new();

    /// <summary>
    /// Handles to the dynamically loaded native library.
    /// </summary>
    private LibraryLoader? _libraryLoader;

    /// <summary>
    /// (P/Invoke) initialization entry point loaded from the native library.
    /// </summary>
    private NativeMethods.protectionmon_initializeLibrary? _initializeLibrary;

    /// <summary>
    /// (P/Invoke) finalization entry point.
    /// </summary>
    private NativeMethods.protectionmon_finalizeLibrary? _finalizeLibrary;

    /// <summary>
    /// ProtectionMon Helper component IProtectionMonLibrary instance. (Own the ref)
    /// </summary>
    private IProtectionMonLibrary? _protectionMonLibrary;

    /// <summary>
    /// ProtectionMon Helper component ISelfProtectionManager. Obtained via QueryInterface on the library. (Own the ref)
    /// </summary>
    private ISelfProtectionManager? _selfProtectionManager;

    /// <summary>
    /// Whether the wrapper has been initialized.
    /// </summary>
    private bool _initialized;


    /// <summary>
    /// Track disposed flag.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates the wrapper and hooks up the consumer callbacks.
    /// </summary>
    /// <param name="consumerName">The consumer name that will be passed to the native library during initialization.</param>
    /// <param name="libraryFileName">The file name of the protection monitor native library (maps to DMA1, DMA2 artifacts).</param>
    /// <param name="logger">Optional NLog logger used to emit diagnostics.</param>
    public JalvolorApi(string consumerName, string libraryFileName, ILogger? logger = null)
    {
        // Both names are checked before any field is set, so a bad argument leaves no half-built
        // wrapper and no handlers attached to a consumer.
        ArgumentException.ThrowIfNullOrEmpty(consumerName);
        ArgumentException.ThrowIfNullOrEmpty(libraryFileName);

        _logger = logger;
        _libraryFileName = libraryFileName;
        _consumer = new ProtectionMonConsumer(consumerName);
        // The wrapper subscribes to its own consumer; Dispose removes these two handlers, so the
        // consumer holds no reference back to this instance afterwards.
        _consumer.OnDebugLogMessage += OnConsumerDebugLog;
        _consumer.OnProtectionEvent += OnConsumerProtectionEvent;
    }

    /// <summary>
    /// Occurs when a debug or diagnostic log message is delivered from the native library.
    /// </summary>
    public event Action<DebugLogSeverity, string>? OnDebugLogMessage;

    /// <summary>
    /// Occurs when a protection event (FS/registry/process) is received from the native library.
    /// </summary>
    public event Action<ProtectionEventType, ProtectionEventBase>? OnProtectionEvent;

    /// <summary>
    /// Initializes the native library, registers the consumer, and obtains the protection monitor COM interface.
    /// </summary>
    /// <returns><c>true</c> if the initialization succeeded; otherwise <c>false</c>.</returns>
    /// <remarks>
    /// On failure the method attempts to release partially acquired native resources and return the wrapper to an uninitialized state.
    /// </remarks>
    public bool Initialize()
    {
        // The disposed check sits outside the lock, so it only guards against calls made after
        // Dispose has finished, not against a Dispose running at the same time.
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lockObject)
        {
            if (_initialized)
            {
                _logger?.Error($"[Jalvolor] API already initialized.");
                return false;
            }

            // Load refuses to run when a loader already exists, so a library left loaded by a
            // failed finalize makes every later Initialize return false until Uninitialize
            // succeeds.
            if (!Load())
            {
                return false;
            }

            // Both exports must resolve; without finalize there would be no way to undo a
            // successful initialize, so the library is unloaded before any native call is made.
            if (_initializeLibrary is null || _finalizeLibrary is null)
            {
                _logger?.Error($"[Jalvolor] protectionmon_initializeLibrary or protectionmon_finalizeLibrary is null");
                UnloadDll();
                return false;
            }

            try
            {
                // The consumer is handed to native code here; its name, log and event callbacks
                // can arrive from this point on, possibly before this method returns.
                var status = _initializeLibrary(_consumer, out _protectionMonLibrary);
                if (status != JalvolorResults.S_OK)
                {
                    // On a failed status no library interface is assumed to be held, so only the
                    // DLL is unloaded and finalize is not called.
                    _logger?.Error($"[Jalvolor] protectionmon_initializeLibrary failed. Status: 0x{status:X8} ({JalvolorResults.NameOf(status)})");
                    UnloadDll();
                    return false;
                }

                // QueryInterface for protectionMonLibrary to get ISelfProtectionManager.
                // Caller of QueryInterface owns the Release of the queried interface.
                _selfProtectionManager = Helper.QueryInterface<ISelfProtectionManager>(_protectionMonLibrary);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"[Jalvolor] Initialize threw");
                // Once initialize has been called, cleanup must release whatever interfaces were
                // obtained and call finalize before unloading, which is why this path differs from
                // the status-failure path.
                SafeFinalizeAndUnload();
                return false;
            }

            // The flag is set only after the manager interface is in hand, so InvokeOnManager
            // never sees initialized without a manager.
            _initialized = true;
            return true;
        }
    }

    /// <summary>
    /// Releases native resources previously acquired by <see cref="Initialize"/> and finalizes the native library.
    /// </summary>
    /// <returns><c>true</c> if the operation completed successfully; otherwise <c>false</c>.</returns>
    /// <remarks>
    /// If the wrapper was not initialized the method will still attempt to unload the library and will log a warning.
    /// </remarks>
    public bool Uninitialize()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_lockObject)
        {
            // Not being initialized is only logged; cleanup still runs so that a library left
            // loaded by an earlier failure can be finalized and unloaded.
            if (!_initialized)
            {
                _logger?.Warn("[Jalvolor] API is not initialized; cannot uninitialize.");
            }

            // Release managed COM references we own
            if (_selfProtectionManager is not null)
            {
                // The manager is released before the library interface it was queried from, the
                // reverse of acquisition order, and both are released before finalize runs.
                Marshal.FinalReleaseComObject(_selfProtectionManager);
                _selfProtectionManager = null;
            }

            if (_protectionMonLibrary is not null)
            {
                Marshal.FinalReleaseComObject(_protectionMonLibrary);
                _protectionMonLibrary = null;
            }

            // Call native finalize; leave DLL loaded on failure so native code is not unloaded
            // while it may still hold live objects.
            if (_finalizeLibrary is not null)
            {
                try
                {
                    var status = _finalizeLibrary();
                    if (status != JalvolorResults.S_OK)
                    {
                        _logger?.Error($"[Jalvolor] protectionmon_finalizeLibrary failed: 0x{status:X8} ({JalvolorResults.NameOf(status)}); leaving DLL loaded");
                        // Returning early keeps the loader, the delegates and the initialized flag
                        // in place, so Uninitialize can be retried and Initialize keeps refusing
                        // to run.
                        return false;
                    }

                    _logger?.Info($"[Jalvolor] protectionmon_finalizeLibrary status: 0x{status:X8} ({JalvolorResults.NameOf(status)})");
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "[Jalvolor] protectionmon_finalizeLibrary threw; leaving DLL loaded");
                    return false;
                }
            }

            // Unload the native library and clear delegate references.
            UnloadDll();
            // Cleared only after the DLL is unloaded; every failure path above leaves the wrapper
            // marked initialized.
            _initialized = false;
            return true;
        }
    }

    /// <summary>
    /// Starts self-protection using the supplied configuration.
    /// </summary>
    /// <param name="config">The self-protection configuration. Must not be <c>null</c>.</param>
    /// <returns><c>true</c> if the start request succeeded; otherwise <c>false</c>.</returns>
    public bool Start(SelfProtectionConfig config)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (config is null)
        {
            throw new ArgumentNullException(nameof(config));
        }

        string paramsJson;
        try
        {
            // Serialization happens outside the lock so a slow or failing conversion does not
            // block other callers; a failure here never reaches native code.
            paramsJson = JsonConvert.SerializeObject(config);
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, $"[Jalvolor] failed to serialize SelfProtectionConfig");
            return false;
        }

        // Start and Stop report COM failures as false rather than throwing; the HRESULT appears
        // only in the log.
        return InvokeOnManager("Start", manager => manager.start(paramsJson));
    }

    /// <summary>
    /// Stops self-protection previously started via <see cref="Start"/>.
    /// </summary>
    /// <returns><c>true</c> if the stop request succeeded; otherwise <c>false</c>.</returns>
    public bool Stop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return InvokeOnManager("Stop", manager => manager.stop());
    }

    /// <summary>
    /// Dispose implementation.
    /// </summary>
    public void Dispose()
    {
        // Only a completed Dispose sets the flag, so Dispose called again after an exception from
        // Uninitialize will run cleanup once more.
        if (_disposed)
        {
            return;
        }

        try
        {
            // A false result from Uninitialize is ignored here, so the object is marked disposed
            // even when finalize failed and the DLL stays loaded.
            Uninitialize();
        }
        finally
        {
            _consumer.OnDebugLogMessage -= OnConsumerDebugLog;
            _consumer.OnProtectionEvent -= OnConsumerProtectionEvent;

            _disposed = true;
        }
    }

    /// <summary>
    /// Executes an action against the initialized ISelfProtectionManager (QueryInterface obtained at Initialize).
    /// </summary>
    /// <param name="operation">Human-readable operation name for logging.</param>
    /// <param name="action">The action to invoke against the manager instance.</param>
    /// <returns><c>true</c> if the action completed successfully; otherwise <c>false</c>.</returns>
    /// <remarks>
    /// Callers must ensure the wrapper is initialized or the method will log an error and return <c>false</c>.
    /// </remarks>
    private bool InvokeOnManager(string operation, Action<ISelfProtectionManager> action)
    {
        // The lock serializes manager calls with Initialize and Uninitialize, so the manager
        // cannot be released while an action is running on it.
        lock (_lockObject)
        {
            if (!_initialized || _selfProtectionManager is null)
            {
                _logger?.Error($"[Jalvolor] API is not initialized");
                return false;
            }

            try
            {
                // A native error surfaces as a COMException whose HResult carries the code the
                // native side returned.
                action(_selfProtectionManager);

                _logger?.Info($"[Jalvolor] {operation} succeeded");

                return true;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"[Jalvolor] {operation} failed. Status: 0x{ex.HResult:X8} ({JalvolorResults.NameOf(ex.HResult)})");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"[Jalvolor] {operation} threw unexpected exception");
                return false;
            }
        }
    }

    /// <summary>
    /// Loads the native library and resolves required exported functions.
    /// </summary>
    /// <returns><c>true</c> if the library and required symbols were resolved; otherwise <c>false</c>.</returns>
    private bool Load()
    {
        // A loader already present means a previous load was never undone; this is treated as
        // failure, not as reuse.
        if (_libraryLoader is not null)
        {
            _logger?.Warn("[Jalvolor] library already loaded from: " + _libraryFileName);
            return false;
        }

        try
        {
            _libraryLoader = new LibraryLoader(_libraryFileName, _logger);
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, $"[Jalvolor] Failed to load library from " + _libraryFileName);
            return false;
        }

        try
        {
            _initializeLibrary = _libraryLoader.LoadFunction<NativeMethods.protectionmon_initializeLibrary>(nameof(NativeMethods.protectionmon_initializeLibrary));
            _finalizeLibrary = _libraryLoader.LoadFunction<NativeMethods.protectionmon_finalizeLibrary>(nameof(NativeMethods.protectionmon_finalizeLibrary));
            return true;
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "[Jalvolor] failed to load functions");
            // Reset disposes the loader, so a library whose exports cannot be resolved is never
            // left loaded.
            Reset();
            return false;
        }
    }

    /// <summary>
    /// Unloads the native library and clears loader-bound delegates.
    /// </summary>
    private void UnloadDll()
    {
        if (_libraryLoader is null)
        {
            return;
        }

        _logger?.Info("[Jalvolor] Unloading library " + _libraryFileName);

        Reset();
    }

    /// <summary>
    /// Clears managed COM references, invokes the native finalize, and unloads the library as a best-effort cleanup.
    /// </summary>
    private void SafeFinalizeAndUnload()
    {
        // Each step catches its own exceptions so that one failed release does not stop the
        // finalize call and the unload that follow.
        if (_selfProtectionManager is not null)
        {
            try
            {
                Marshal.FinalReleaseComObject(_selfProtectionManager);
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"[Jalvolor] releasing ISelfProtectionManager RCW threw");
            }

            _selfProtectionManager = null;
        }

        if (_protectionMonLibrary is not null)
        {
            try
            {
                Marshal.FinalReleaseComObject(_protectionMonLibrary);
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"[Jalvolor] releasing IProtectionMonLibrary RCW threw");
            }

            _protectionMonLibrary = null;
        }

        // Attempt to call native finalize if we previously loaded the library
        if (_finalizeLibrary is not null)
        {
            try
            {
                // The finalize status is only logged here and the DLL is unloaded whatever it
                // returns, unlike in Uninitialize, which keeps the DLL loaded on failure.
                var finalizeStatus = _finalizeLibrary();
                _logger?.Info($"[Jalvolor] protectionmon_finalizeLibrary status during cleanup: 0x{finalizeStatus:X8} ({JalvolorResults.NameOf(finalizeStatus)})");
            }
            catch (Exception ex)
            {
                _logger?.Warn(ex, $"[Jalvolor] protectionmon_finalizeLibrary threw during cleanup");
            }
        }

        UnloadDll();
    }

    /// <summary>
    /// Releases the native library handle and clears cached delegate references.
    /// </summary>
    private void Reset()
    {
        // The delegates point into the library, so they are cleared before its handle is released;
        // a later call through them would reach unloaded code.
        _initializeLibrary = null;
        _finalizeLibrary = null;

        _libraryLoader?.Dispose();
        _libraryLoader = null;
    }

    /// <summary>
    /// Forwards debug log messages from the consumer to subscribers.
    /// </summary>
    private void OnConsumerDebugLog(DebugLogSeverity severity, string message) => OnDebugLogMessage?.Invoke(severity, message);

    /// <summary>
    /// Forwards protection events from the consumer to subscribers.
    /// </summary>
    private void OnConsumerProtectionEvent(ProtectionEventType eventType, ProtectionEventBase protectionEvent) => OnProtectionEvent?.Invoke(eventType, protectionEvent);
}
