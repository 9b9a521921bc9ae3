/*
 * Wraps a native configuration library behind a locked API that returns bool. initialize() loads
 * the library and resolves cm_initializeLibrary and cm_finalizeLibrary. It then hands the library
 * a CMConsumer whose log and event callbacks go to the NLog logger and the caller's event
 * callback, passes tenant, device, user and working directory as JSON, and queries the
 * configuration data interface. updateConfiguration() and getConfiguration() go through that
 * interface, mapping each source to a Guid. refresh() re-initializes the same instance with new
 * context, and unInitialize() tears everything down in reverse order. All five public methods take
 * _lockObject, and most failures are logged and returned as false or an empty string.
 */
using ConfigManagerApi.Constants;
using ConfigManagerApi.Consumer;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Interop;
using ConfigManagerApi.Internal.Constants;
using ConfigManagerApi.Model;
using Newtonsoft.Json;
using NLog;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using usl.com;
using usl.library_loader;

namespace ConfigManagerApi;

/// <inheritdoc cref="IConfigManagerAPI" />
[SupportedOSPlatform("windows")]
public class ConfigManagerAPI : IConfigManagerAPI
{
        /// <summary>
        /// May be null: every log call goes through ?. so logging is skipped when no logger was
        /// passed.
        /// </summary>
        private readonly ILogger _logger;
        private readonly string _libraryFileName;
        /// <summary>
        /// Handed unchanged to LibraryLoader when load() creates it; null means no callback is
        /// passed.
        /// </summary>
        private readonly Func<string, bool>? _libraryVerificationCallback;
        /// <summary>
        /// Invoked by internalHandleEvent for each event the consumer raises; null makes events a
        /// no-op.
        /// </summary>
        private readonly Action<Constants.CMEvent, string?>? _onEventCallback;

        /// <summary>
        /// Resolved by load() from the library's exports and set back to null by unload() or a
        /// failed load, so a non-null value implies a loaded library.
        /// </summary>
        private NativeMethods.cm_initializeLibrary? _initializeLibraryFunction;
        private NativeMethods.cm_finalizeLibrary?   _finalizeLibraryFunction;

        /// <summary>
        /// Non-null exactly while the library is loaded; load() and unload() use this to refuse a
        /// second load or an unload of nothing.
        /// </summary>
        private LibraryLoader?              _libraryLoader;
        /// <summary>
        /// Written by cm_initializeLibrary through its ref argument and released in initialize's
        /// failure path, in unInitialize() or when unInitialize() runs after a failed refresh().
        /// </summary>
        private ICMLibrary?           _cmLibraryInstance;
        /// <summary>
        /// Null whenever the API is not usable (before initialize, after unInitialize, during or
        /// after a failed refresh); updateConfiguration and getConfiguration check it first.
        /// </summary>
        private ICMConfigurationData? _configurationData;

        /// <summary>
        /// Created once per instance and reused across initialize/unInitialize cycles, so its
        /// handlers are removed on every teardown to avoid attaching them twice.
        /// </summary>
        private CMConsumer _cmConsumer;

        /// <summary>
        /// Set only by initialize() after both library initialization and the interface query
        /// succeed; cleared by unInitialize() and by initialize's failure path.
        /// </summary>
        private bool         _initialized = false;
        /// <summary>
        /// C# lock is re-entrant on the same thread, which lets initialize() call load()/unload()
        /// and refresh() call unInitialize() while already holding it.
        /// </summary>
        private readonly object _lockObject = new();

        /// <summary>
        /// Only validates and stores arguments; nothing native is loaded until initialize() is
        /// called.
        /// </summary>
        public ConfigManagerAPI(
        string consumerName,
        string libraryFileName,
        Func<string, bool>? libraryVerificationCallback        = null,
        ILogger?  logger                                       = null,
        Action<Constants.CMEvent, string?>? onEventCallback    = null)
    {
        // Both null and empty strings are rejected, and both with ArgumentNullException.
        if (string.IsNullOrEmpty(consumerName))
        {
            throw new ArgumentNullException(nameof(consumerName));
        }
        if (string.IsNullOrEmpty(libraryFileName))
        {
            throw new ArgumentNullException(nameof(libraryFileName));
        }

        _libraryFileName             = libraryFileName;
        _libraryVerificationCallback = libraryVerificationCallback;
        _logger                      = logger;
        _onEventCallback             = onEventCallback;
        _cmConsumer                  = new(consumerName);
    }

    /// <summary>
    /// If the instance was never initialized or is already uninitialized, unInitialize() only logs
    /// a warning and returns false.
    /// </summary>
    ~ConfigManagerAPI()
    {
        unInitialize();
    }


    // ─── Consumer Callback Handlers ───────────────────────────────────────────

    /// <summary>
    /// Forwards debug log messages from the library to the logger by severity.
    /// </summary>
    private void internalLogDebugMessage(DebugLogSeverity severity, string message)
    {
        // Forward to the simplified debug log callback by severity
        switch (severity)
        {
           case DebugLogSeverity.Error:
               _logger?.Error(message);
               break;
           case DebugLogSeverity.Info:
               _logger?.Info(message);
               break;
           case DebugLogSeverity.Warning:
               _logger?.Warn(message);
               break;
           case DebugLogSeverity.Trace:
               _logger?.Trace(message);
               break;
           // Unmapped severities are still logged, at Info level, with the severity name as a
           // prefix, e.g. "[Debug] text" for a value named Debug.
           default:
               _logger?.Info($"[{severity}] {message}");
               break;
        }
    }

    /// <summary>
    /// Passes the event and its raw data string to the caller unchanged; with no callback
    /// registered the event is dropped.
    /// </summary>
    private void internalHandleEvent(Constants.CMEvent cmEvent, string? eventData)
    {
        _onEventCallback?.Invoke(cmEvent, eventData);
    }

    /// <summary>
    /// Loads the native library and resolves required function pointers.
    /// </summary>
    private bool load()
    {
        // Taken again by initialize() on the same thread, which re-entrancy allows.
        lock (_lockObject)
        {
            // A second load is refused rather than creating another loader, so initialize() fails
            // instead of leaking the existing one.
            if (_libraryLoader is not null)
            {
                _logger?.Warn("Configuration Manager library already loaded from: " + _libraryFileName);
                return false;
            }

            // Stays false unless both exports resolve, so the finally block undoes a partial load.
            var finalSucceeded = false;
            try
            {
                // Create library loader with optional verification callback
                _libraryLoader = new LibraryLoader(_libraryFileName, _libraryVerificationCallback, _logger);

                // If either export is missing, LoadFunction throws and the catch logs it; the
                // finally block then disposes the loader so a later load() can retry.
                _initializeLibraryFunction = _libraryLoader.LoadFunction<NativeMethods.cm_initializeLibrary>("cm_initializeLibrary");
                _finalizeLibraryFunction = _libraryLoader.LoadFunction<NativeMethods.cm_finalizeLibrary>("cm_finalizeLibrary");

                _logger?.Info("Configuration Manager library was loaded successfully from " + _libraryFileName);

                finalSucceeded = true;
                return true;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Failed to load library from " + _libraryFileName + ". Exception: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs for both the exception path and a normal return, and clears state only when
                // loading did not complete.
                if (finalSucceeded == false)
                {
                    _initializeLibraryFunction    = null;
                    _finalizeLibraryFunction = null;
                    _libraryLoader?.Dispose();
                    _libraryLoader = null;
                }
            }
        }
    }

    /// <summary>
    /// Unloads the native library and clears cached function pointers.
    /// </summary>
    private bool unload()
    {
        // Called from initialize's failure path and from unInitialize(), both already inside this
        // lock.
        lock (_lockObject)
        {
            if (_libraryLoader is null)
            {
                _logger?.Warn("Configuration Manager library is not loaded. Cannot unload.");
                return false;
            }

            _logger?.Info("Unloading library for " + _libraryFileName);

            // Delegates and loader are cleared together so the object returns to the unloaded
            // state that load() expects.
            _initializeLibraryFunction   = null;
            _finalizeLibraryFunction = null;
            _libraryLoader.Dispose();
            _libraryLoader = null;

            _logger?.Info("Configuration Manager library unloaded successfully");

            return true;
        }
    }

    /// <summary>
    /// Retrieves the configuration data interface from the initialized library instance.
    /// </summary>
    private bool getConfigurationDataInterface()
    {
        // Both initialize() and refresh() reach this only after the library instance exists, so
        // null here means cm_initializeLibrary did not supply one.
        if (_cmLibraryInstance is null)
        {
            _logger?.Error("Configuration Manager library instance is null");
            return false;
        }

        // Status names come from CMResults.ToString, so a failing HRESULT such as CM_E_FAIL, which
        // is 0x81AA0001, is logged by name rather than as a raw number.
        try
        {
            // Query for configuration data interface
            _configurationData = Helper.QueryInterface<ICMConfigurationData>(_cmLibraryInstance);

            return true;
        }
        catch (COMException ex)
        {
            _logger?.Error(ex, "Failed to retrieve configuration data interface. Status: " + CMResults.ToString(ex.HResult));
            return false;
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Failed to retrieve configuration data interface. Exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Initializes the library with tenant, device, user, and working directory.
    /// </summary>
    private bool initializeLibrary(string tenantId, string deviceId, string userId, string workingDirectoryPath)
    {
        // Checked before the argument checks so a missing instance is reported first.
        if (_cmLibraryInstance is null)
        {
            _logger?.Error("Configuration Manager library instance is null");
            return false;
        }

        try
        {
            // All four values are required; the first null or empty one is logged and nothing is
            // sent to the library.
            if (string.IsNullOrEmpty(tenantId))
            {
                _logger?.Error("TenantId cannot be null or empty");
                return false;
            }
            
            if (string.IsNullOrEmpty(deviceId))
            {
                _logger?.Error("DeviceId cannot be null or empty");
                return false;
            }
            
            if (string.IsNullOrEmpty(userId))
            {
                _logger?.Error("UserId cannot be null or empty");
                return false;
            }
            
            if (string.IsNullOrEmpty(workingDirectoryPath))
            {
                _logger?.Error("WorkingDirectoryPath cannot be null or empty");
                return false;
            }

            // Serialized with the JsonProperty names in declaration order, e.g.
            // {"workDirectoryPath":"c:/programdata/app","userId":"001","tenantId":"headoffice","deviceId":"PC7645"}.
            var initializeParams = new ConfigManagerInitializeParams
            {
                TenantId = tenantId,
                DeviceId = deviceId,
                UserId = userId,
                WorkDirectoryPath = workingDirectoryPath
            };

            var initializeParamsJs = JsonConvert.SerializeObject(initializeParams);
            // A failure reported as COMException is logged with its CM status name below; any
            // other exception is logged with its message.
            _cmLibraryInstance.initialize(initializeParamsJs);

            _logger?.Info("Configuration Manager library initialized successfully");

            return true;
        }
        catch (COMException ex)
        {
            _logger?.Error(ex, "Failed to initialize Configuration Manager library. Status: " + CMResults.ToString(ex.HResult));
            return false;
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Failed to initialize Configuration Manager library, exception: " + ex.Message);
            return false;
        }
    }

    /// <inheritdoc />
    public bool initialize(
        string tenantId,
        string deviceId,
        string userId,
        string workingDirPath)
    {
        // The whole sequence runs under one lock, so no other public call can observe a
        // half-initialized state.
        lock (_lockObject)
        {
            // Repeated initialize() calls fail without touching the loaded library.
            if (_initialized)
            {
                _logger?.Error("Configuration Manager API is already initialized.");
                return false;
            }

            // load() logs its own cause; this only adds that initialization stopped, and nothing
            // else needs undoing yet.
            if (!load())
            {
                _logger?.Error("Failed to load Configuration Manager library");
                return false;
            }

            // Becomes true once cm_initializeLibrary has succeeded, which tells the finally block
            // that the instance must be released and the library finalized.
            var finalSucceeded = false;
            try
            {
                // With the library loaded, this guard returning false still reaches the finally
                // block, which unloads it.
                if (_initializeLibraryFunction == null)
                {
                    return false;
                }

                // Register consumer
                _cmConsumer.OnDebugLogMessage += internalLogDebugMessage;
                // Handlers are attached before the consumer is handed to cm_initializeLibrary, so
                // anything it raises from then on reaches the logger and the event callback.
                _cmConsumer.OnEvent += internalHandleEvent;

                // The library gets the consumer and fills _cmLibraryInstance through ref; any
                // status other than CM_S_OK fails, e.g. CM_E_ALREADY_INITIALIZED, 0x81AA0004.
                var status = _initializeLibraryFunction(_cmConsumer, ref _cmLibraryInstance);
                if (status != CMResults.CM_S_OK)
                {
                    _logger?.Error("cm_initializeLibrary failed. Status: " + CMResults.ToString(status));
                    return false;
                }

                // Set before the remaining steps so that a failure in them, or an exception, still
                // finalizes the library in the finally block.
                finalSucceeded = true;
                // A false result here still falls through to the interface query below; the method
                // then returns false and the finally block tears everything down.
                _initialized = initializeLibrary(tenantId, deviceId, userId, workingDirPath);

                // Get configuration data interface after successful initialization
                if (!getConfigurationDataInterface())
                {
                    // Cleared so the finally block treats this as a failed initialization.
                    _initialized = false;
                    return false;
                }

                return _initialized;
            }
            catch(Exception ex)
            {
                // Catches anything thrown between load and the interface query; cleanup is left to
                // the finally block.
                _logger?.Error(ex, "Exception occurred during initialization. Exception: " + ex.Message);
                _initialized = false;
                return false;
            }
            finally
            {
                // Last action in the initialize() method - keep at the end of the method
                if (_initialized == false)
                {
                    // When cm_initializeLibrary never succeeded there is no instance to release
                    // and nothing to finalize, so only the handlers and the loader are undone.
                    if (finalSucceeded)
                    {
                        // The configuration interface was queried from the instance, so it is
                        // released first, as in unInitialize().
                        if (_configurationData != null)
                        {
                            Marshal.ReleaseComObject(_configurationData);
                            _configurationData = null;
                        }

                        // Release the COM object if the library instance is not null
                        if (_cmLibraryInstance != null)
                        {
                            // FinalReleaseComObject drops every runtime-callable-wrapper reference
                            // at once, so the instance is fully released before cm_finalizeLibrary
                            // runs.
                            Marshal.FinalReleaseComObject(_cmLibraryInstance);
                            _cmLibraryInstance = null!;
                        }
                        
                        // Finalize the library and unload it.
                        _finalizeLibraryFunction?.Invoke();
                    }

                    // Removing a handler that was never added is a no-op, so this is also correct
                    // when failure came before the subscription.
                    _cmConsumer.OnDebugLogMessage -= internalLogDebugMessage;
                    _cmConsumer.OnEvent -= internalHandleEvent;
                    // Unload comes last because the finalize function just called lives in the
                    // library being unloaded.
                    unload();
                }
            }
        }
    }

    /// <inheritdoc />
    public bool unInitialize()
    {
        // Also called from the finalizer and from refresh() failures, which already hold this
        // lock.
        lock (_lockObject)
        {
            // Repeat calls are harmless: they log a warning and return false.
            if (!_initialized)
            {
                _logger?.Warn("Configuration Manager API is not initialized. Cannot uninitialize.");
                return false;
            }

            // Release configuration data interface if it exists
            if (_configurationData != null)
            {
                // Teardown mirrors initialize() in reverse: configuration interface, library
                // instance, cm_finalizeLibrary, unload, then the consumer handlers.
                Marshal.ReleaseComObject(_configurationData);
                _configurationData = null;
            }

            // Uninitialize API and release the COM object
            if (_cmLibraryInstance is not null)
            {
                try
                {
                    // A failing uninitialize is only logged; the instance is still released and
                    // the library finalized and unloaded.
                    _cmLibraryInstance.uninitialize();
                    _logger?.Info("Configuration Manager library uninitialized successfully");
                }
                catch (COMException ex)
                {
                    _logger?.Error(ex, "Failed to uninitialize Configuration Manager library. Status: " + CMResults.ToString(ex.HResult));
                }
                catch (Exception ex)
                {
                    _logger?.Error(ex, "Failed to uninitialize Configuration Manager library, exception: " + ex.Message);
                }

                Marshal.ReleaseComObject(_cmLibraryInstance);
                _cmLibraryInstance = null;
            }

            // Call cm_finalizeLibrary if the function pointer is available
            if (_finalizeLibraryFunction is not null)
            {
                // The finalize status is only logged; teardown continues whatever it returns.
                var finalizeStatus = _finalizeLibraryFunction();
                _logger?.Info("cm_finalizeLibrary status: " + CMResults.ToString(finalizeStatus));
            }

            // Clears the function delegates, so this must follow the cm_finalizeLibrary call
            // above.
            unload();

            // Cleared after teardown so updateConfiguration and getConfiguration see a null
            // interface from here on.
            _initialized = false;

            // Unregister consumer
            _cmConsumer.OnDebugLogMessage -= internalLogDebugMessage;
            // Detaching here keeps a later initialize() from adding a second copy of each handler.
            _cmConsumer.OnEvent -= internalHandleEvent;

            return true;
        }
    }

    /// <inheritdoc />
    public bool refresh(
        string tenantId,
        string deviceId,
        string userId,
        string workingDirectoryPath)
    {
        // refresh() keeps the loaded library and the same instance, reinitializing it with new
        // context instead of going through unInitialize() and initialize().
        lock (_lockObject)
        {
            // The _initialized flag alone is not enough: the instance is checked too before it is
            // used.
            if (!_initialized)
            {
                _logger?.Error("Configuration Manager API is not initialized. Cannot refresh.");
                return false;
            }

            if (_cmLibraryInstance is null)
            {
                _logger?.Error("Library instance is null during refresh");
                return false;
            }

            // Release configuration data interface if it exists
            if (_configurationData != null)
            {
                // The interface is released before the instance is uninitialized and queried again
                // after reinitialization.
                Marshal.ReleaseComObject(_configurationData);
                _configurationData = null;
            }

            // Uninitialize the current library instance
            try
            {
                // On any failure below, unInitialize() releases the instance, finalizes and
                // unloads the library, so a later initialize() can load it again.
                _cmLibraryInstance.uninitialize();
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, "Failed to uninitialize library during refresh. Status: " + CMResults.ToString(ex.HResult));
                // Calling unInitialize() re-enters the held lock; it clears _initialized, so the
                // API must be initialized again before use.
                unInitialize();
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Failed to uninitialize library during refresh, exception: " + ex.Message);
                unInitialize();
                return false;
            }
            
            // Reinitialize library with new context
            if (!initializeLibrary(tenantId, deviceId, userId, workingDirectoryPath))
            {
                // initializeLibrary has already logged the specific reason; this records that the
                // refresh as a whole failed.
                _logger?.Error("Failed to reinitialize library during refresh");
                unInitialize();
                return false;
            }

            // Get configuration data interface after successful reinitialization
            if (!getConfigurationDataInterface())
            {
                // After this teardown _configurationData stays null, so configuration calls fail
                // until initialize() succeeds again.
                _logger?.Error("Failed to get configuration data interface during refresh");
                unInitialize();
                return false;
            }

            _logger?.Info("Configuration Manager API refreshed successfully");

            // _initialized is left true throughout a successful refresh.
            return true;
        }
    }

    /// <inheritdoc />
    public bool updateConfiguration(CMConfigurationSource source, string configData)
    {
        // Takes the same lock as refresh(), so an update never runs while the interface is being
        // replaced.
        lock (_lockObject)
        {
            // Null before initialize, after unInitialize and after a failed refresh.
            if (_configurationData == null)
            {
                _logger?.Error("UpdateConfiguration: configuration data interface is not available");
                return false;
            }

            try
            {
                // GetGuid throws KeyNotFoundException for a source with no mapping, which the
                // general catch below turns into false.
                var configId = CMConfigurations.GetGuid(source);
                // configData goes to the library as given; the library reports rejection as an
                // exception caught below.
                _configurationData.updateConfiguration(ref configId, configData);
                _logger?.Info($"Successfully updated {source} configuration.");
                return true;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"UpdateConfiguration: failed for source {source}. Status: {CMResults.ToString(ex.HResult)}");
                return false;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"UpdateConfiguration: failed for source {source}, exception: {ex.Message}");
                return false;
            }
        }
    }

    /// <inheritdoc />
    public string getConfiguration(CMConfigurationSource source)
    {
        // Returns an empty string both for "no data" and for every failure; only the log tells
        // them apart.
        lock (_lockObject)
        {
            if (_configurationData == null)
            {
                _logger?.Error("GetConfiguration: configuration data interface is not available");
                return string.Empty;
            }

            var configId = CMConfigurations.GetGuid(source);
            // Passed by ref: the first call writes the required length into it in characters, not
            // counting the terminator.
            var bufferSize = 0ul;

            // First pass: query the required buffer size. Store it in string length format. Does NOT include null terminator.
            try
            {
                // A zero pointer asks only for the size; CM_E_BUFFER_TOO_SMALL raised here is the
                // expected outcome and lets the method continue to the second pass.
                _configurationData.getConfiguration(ref configId, IntPtr.Zero, ref bufferSize);
            }
            catch (COMException ex)
            {
                // CM_E_NO_DATA is a normal "nothing stored" result, logged at Info rather than as
                // an error.
                if (ex.HResult == CMResults.CM_E_NO_DATA)
                {
                    _logger?.Info($"GetConfiguration: no data available for source {source}");
                    return string.Empty;
                }

                // Any other failure HRESULT stops here; a call that returns without an exception
                // also continues to the size check below.
                if (ex.HResult != CMResults.CM_E_BUFFER_TOO_SMALL)
                {
                    _logger?.Error(ex, $"GetConfiguration: unexpected result when querying buffer size for source {source}. Status: {CMResults.ToString(ex.HResult)}");
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"GetConfiguration: failed to query buffer size for source {source}, exception: {ex.Message}");
                return string.Empty;
            }

            // A zero length without an exception is treated as an error rather than as empty data.
            if (bufferSize == 0)
            {
                _logger?.Error($"GetConfiguration: buffer size is zero but result is not CM_E_NO_DATA for source {source}");
                return string.Empty;
            }

            // Second pass: allocate an unmanaged buffer and retrieve the configuration data.
            var buffer = Marshal.AllocHGlobal((int)(bufferSize + 1) * 2); // +1 for null terminator, *2 for UTF-16 / 2-byte wide chars
            try
            {
                // Example: a reported length of 10 characters gave a buffer of (10 + 1) * 2 = 22
                // bytes, room for 10 UTF-16 characters plus a terminator.
                _configurationData.getConfiguration(ref configId, buffer, ref bufferSize);

                // Reads exactly bufferSize characters as updated by the second call, so the result
                // does not depend on the terminator being present.
                var result = Marshal.PtrToStringUni(buffer, (int)bufferSize);
                // PtrToStringUni returns null only for a zero pointer, which AllocHGlobal does not
                // hand back, so this is a fallback.
                result ??= string.Empty;
                _logger?.Info($"Successfully retrieved {source} configuration.");
                return result;
            }
            catch (COMException ex)
            {
                _logger?.Error(ex, $"GetConfiguration: failed to retrieve data for source {source}. Status: {CMResults.ToString(ex.HResult)}");
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, $"GetConfiguration: failed to retrieve data for source {source}, exception: {ex.Message}");
                return string.Empty;
            }
            finally
            {
                // Runs on success and on every caught exception, so the unmanaged buffer is freed
                // exactly once per call.
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
