using NLog;
using pm.api.constants;
using pm.api.impl;
using pm.api.interfaces;
using pm.api.interop;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using usl.library_loader;

namespace pm.api
{
    /// <summary>
    /// Proactive-monitor API class managing library initialization, configuration and
    /// event handling.
    /// </summary>
    public class PmApi : IPmApi, IDisposable
    {
        #region Properties & Fields
        /// <summary>
        /// Null means nothing is logged by this class; every use goes through the null-conditional
        /// operator.
        /// </summary>
        readonly ILogger? _logger;
        readonly string _libraryFileName;
        readonly Func<string, bool>? _libraryVerificationCallback;
        /// <summary>
        /// Guards _initialized, the native function pointers, _libraryHelper and
        /// _pmLibraryInstance. Configure, Start and Stop also hold it during the native call, so
        /// UninitializeAsync cannot release the instance or unload the DLL under that call.
        /// </summary>
        readonly object _lockObject = new object();

        /// <summary>
        /// Set by Load and cleared by Unload. Non-null only while the library is loaded.
        /// </summary>
        NativeMethods.pm_initializeLibrary? _initializeLibraryFunction = null;
        NativeMethods.pm_finalizeLibrary? _finalizeLibraryFunction = null;

        LibraryLoader? _libraryHelper = null;
        /// <summary>
        /// Set by pm_initializeLibrary through a ref argument and cleared when the COM object is
        /// released. Being non-null does not guarantee that initialize() succeeded.
        /// </summary>
        IPmLibrary? _pmLibraryInstance = null;
        /// <summary>
        /// One consumer object for the whole lifetime of this instance. It is passed to the library
        /// on every initialization, so its event subscriptions outlive each load/unload cycle.
        /// </summary>
        readonly PmConsumerImpl _pmConsumer;

        /// <summary>
        /// True only after both pm_initializeLibrary and IPmLibrary.initialize succeed. It is reset
        /// only by UninitializeAsync.
        /// </summary>
        bool _initialized = false;
        #endregion

        #region Events / Delegates
        /// @copydoc IPmApi.OnPmEvent
        public event IPmApi.PmEventDelegate? OnPmEvent;

        /// @copydoc IPmApi.OnDebugLogMessage
        public event IPmApi.PmDebugLogDelegate? OnDebugLogMessage;
        #endregion

        #region Constructor
        /// <summary>
        /// Creates new instance of proactive-monitor API class.
        /// </summary>
        /// <param name="consumerName">User defined consumer name, this name is used in logging and event handling</param>
        /// <param name="libraryFileName">Absolute path to the proactive-monitor library DLL file, must not be a null or empty</param>
        /// <param name="libraryVerificationCallback">User defined callback to verifying library file before it is loaded to address space</param>
        /// <param name="logger">User defined instance of logger for API logging purpose, can be null</param>
        public PmApi(
            string consumerName,
            string libraryFileName,
            Func<string, bool>? libraryVerificationCallback = null,
            ILogger? logger = null
            )
        {
            // An empty name is rejected as well as null, because the consumer reports the name
            // back to the library through getName.
            if (string.IsNullOrEmpty(consumerName))
            {
                throw new ArgumentNullException(nameof(consumerName));
            }
            if (string.IsNullOrEmpty(libraryFileName))
            {
                throw new ArgumentNullException(nameof(libraryFileName));
            }


            _libraryFileName = libraryFileName;
            _libraryVerificationCallback = libraryVerificationCallback;
            _logger = logger;

            // The handlers attached here are removed only by Dispose.
            _pmConsumer = new PmConsumerImpl(consumerName, _logger);
            _pmConsumer.OnPmEvent += internalOnPmEvent;
            _pmConsumer.OnDebugLogMessage += internalLogDebugMessage;
        }

        /// <summary>
        /// Detaches internal handlers from the consumer object events.
        /// </summary>
        public void Dispose()
        {
            // Dispose only detaches handlers. It does not uninitialize or unload the library, so
            // UninitializeAsync must be awaited first.
            _pmConsumer.OnPmEvent -= internalOnPmEvent;
            _pmConsumer.OnDebugLogMessage -= internalLogDebugMessage;
        }
        #endregion

        #region Public API
        /// @copydoc IPmApi.InitializeAsync
        public async Task<bool> InitializeAsync(string paramsJson)
        {
            // Runs on a pool thread so the native initialization call does not block the caller's
            // thread.
            return await Task.Run(() =>
            {
                lock (_lockObject)
                {
                    // A second initialization is refused rather than reloading the library over a
                    // live instance.
                    if (_initialized)
                    {
                        _logger?.Error("PM API is already initialized.");
                        return false;
                    }

                    // Load also fails if a loader is already present, so a half-finished earlier
                    // attempt blocks this one until Unload runs.
                    if (!Load())
                    {
                        _logger?.Error("Failed to load proactive-monitor library");
                        return false;
                    }

                    try
                    {
                        int retCode;

                        if (_initializeLibraryFunction is null)
                        {
                            return false;
                        }

                        // The consumer object is handed to native code here. From this point the
                        // library may call back into onEvent, logMessage or getName.
                        retCode = _initializeLibraryFunction.Invoke(_pmConsumer, ref _pmLibraryInstance);
                        if (retCode != HRESULT.PM_S_OK)
                        {
                            _logger?.Error($"{nameof(NativeMethods.pm_initializeLibrary)} failed. Status: {retCode}");
                            return false;
                        }

                        try
                        {
                            // Runs under the lock, so Configure, Start and Stop wait until the
                            // library is fully initialized.
                            _pmLibraryInstance.initialize(paramsJson);
                            _initialized = true;
                        }
                        catch (Exception exc)
                        {
                            _logger?.Error(exc, $"Library initialize failed. Status: {exc.HResult}");
                            // This cleanup runs in reverse order of setup: release the COM object,
                            // then finalize, then unload in the finally block. The object's code
                            // lives in the DLL, so it must be released before the DLL is unloaded.
                            if (_pmLibraryInstance is not null)
                            {
                                Marshal.ReleaseComObject(_pmLibraryInstance);
                            }
                            _pmLibraryInstance = null;
                            _finalizeLibraryFunction?.Invoke();
                            return false;
                        }
                    }
                    finally
                    {
                        // Covers every early return after a successful Load, so a failed attempt
                        // never leaves the DLL loaded.
                        if (!_initialized)
                        {
                            Unload();
                        }
                    }
                }

                return _initialized;
            });
        }

        /// @copydoc IPmApi.ConfigureAsync
        public async Task<bool> ConfigureAsync(string configJson)
        {
            return await Task.Run(() =>
            {
                IPmLibrary? config;

                lock (_lockObject)
                {
                    // The reference is copied under the lock. The native call below takes the
                    // lock again, so UninitializeAsync waits for a long configure to finish.
                    config = _pmLibraryInstance;
                }

                if (config is null)
                {
                    _logger?.Error($"Configure: library instance is not available");
                    return false;
                }

                try
                {
                    // An instance released since the snapshot throws InvalidComObjectException.
                    lock (_lockObject)
                    {
                        config.configure(configJson);
                    }
                    return true;
                }
                catch (COMException e)
                {
                    _logger?.Error(e, $"Configure: failed. Status: {e.HResult}");
                    return false;
                }
                catch (InvalidComObjectException e)
                {
                    _logger?.Error(e, "Configure: library instance was released concurrently");
                    return false;
                }
            });
        }

        /// @copydoc IPmApi.StartAsync
        public async Task<bool> StartAsync()
        {
            return await Task.Run(() =>
            {
                IPmLibrary? library;

                lock (_lockObject)
                {
                    // Same snapshot pattern as ConfigureAsync: the native call below takes the
                    // lock again.
                    library = _pmLibraryInstance;
                }

                if (library is null)
                {
                    _logger?.Error($"Start: library instance is not available");
                    return false;
                }

                try
                {
                    lock (_lockObject)
                    {
                        library.start();
                    }
                    return true;
                }
                catch (COMException e)
                {
                    _logger?.Error(e, $"Start: failed. Status: {e.HResult}");
                    return false;
                }
                catch (InvalidComObjectException e)
                {
                    _logger?.Error(e, "Start: library instance was released concurrently");
                    return false;
                }
            });
        }

        /// @copydoc IPmApi.StopAsync
        public async Task<bool> StopAsync()
        {
            return await Task.Run(() =>
            {
                IPmLibrary? library;

                lock (_lockObject)
                {
                    // Same snapshot pattern as ConfigureAsync: the native call below takes the
                    // lock again.
                    library = _pmLibraryInstance;
                }

                if (library is null)
                {
                    _logger?.Error($"Stop: library instance is not available");
                    return false;
                }

                try
                {
                    lock (_lockObject)
                    {
                        library.stop();
                    }
                    return true;
                }
                catch (COMException e)
                {
                    _logger?.Error(e, $"Stop: failed. Status: {e.HResult}");
                    return false;
                }
                catch (InvalidComObjectException e)
                {
                    _logger?.Error(e, "Stop: library instance was released concurrently");
                    return false;
                }
            });
        }

        /// @copydoc IPmApi.UninitializeAsync
        public async Task<bool> UninitializeAsync()
        {
            return await Task.Run(() =>
            {
                lock (_lockObject)
                {
                    if (!_initialized)
                    {
                        _logger?.Warn("PM API is not initialized. Cannot uninitialize.");
                        return false;
                    }

                    try
                    {
                        // A failure here is only logged. Releasing the object, finalizing and
                        // unloading still run, so the instance always ends up uninitialized.
                        _pmLibraryInstance?.uninitialize();
                    }
                    catch (COMException e)
                    {
                        _logger?.Error(e, $"Library uninitialize failed. Status: {e.HResult}");
                    }

                    if (_pmLibraryInstance is not null)
                    {
                        // Must happen before Unload, because the object's code lives in the DLL
                        // about to be unloaded.
                        Marshal.ReleaseComObject(_pmLibraryInstance);
                        _pmLibraryInstance = null;
                    }

                    if (_finalizeLibraryFunction is not null)
                    {
                        // The status is only logged. It does not change the result, which is
                        // always true once this point is reached.
                        int status = _finalizeLibraryFunction.Invoke();
                        _logger?.Info($"{nameof(NativeMethods.pm_finalizeLibrary)} status: {status}");
                    }

                    // Unloading comes last because the function pointers cleared here were used
                    // just above.
                    Unload();
                    _initialized = false;
                    return true;
                }
            });
        }
        #endregion

        #region PmConsumer event handling delegates
        /// <summary>
        /// Internal callback for library events.
        /// </summary>
        /// <param name="eventId">Unique event identifier as GUID</param>
        /// <param name="eventData">String containing event data serialized as JSON</param>
        void internalOnPmEvent(Guid eventId, string eventData)
        {
            // Raised on whatever thread the library calls back on, not on the caller's thread.
            OnPmEvent?.Invoke(eventId, eventData);
        }

        /// <summary>
        /// Internal callback fro library debug log messages.
        /// </summary>
        /// <param name="severity">Log message severity</param>
        /// <param name="message">Log message</param>
        void internalLogDebugMessage(LogSeverity severity, string message)
        {
            //Invoke user delegate if it was set
            OnDebugLogMessage?.Invoke(severity, message);

            //Log via NLog if logger was provided.
            switch (severity)
            {
                case LogSeverity.Error:
                    _logger?.Error(message);
                    break;
                case LogSeverity.Info:
                    _logger?.Info(message);
                    break;
                case LogSeverity.Warning:
                    _logger?.Warn(message);
                    break;
                case LogSeverity.Trace:
                    _logger?.Trace(message);
                    break;
                // Covers severity values outside the enum, such as 3. The raw value is kept in the
                // message.
                default:
                    _logger?.Info($"[{severity}] {message}");
                    break;
            }
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Loads proactive-monitor library DLL.
        /// </summary>
        /// <returns>Returns true if operation was successful, false otherwise</returns>
        private bool Load()
        {
            bool setupDone = false;

            // Returns false without touching existing state, so the current loader and function
            // pointers stay in use.
            if (_libraryHelper is not null)
            {
                _logger?.Warn($"Proactive-monitor library already loaded from: {_libraryFileName}");
                return false;
            }

            try
            {
                // internalVerifyLibrary is passed as the verification callback used when the file
                // is loaded.
                _libraryHelper = new LibraryLoader(_libraryFileName, internalVerifyLibrary, null);
                _initializeLibraryFunction = _libraryHelper.LoadFunction<NativeMethods.pm_initializeLibrary>();
                _finalizeLibraryFunction = _libraryHelper.LoadFunction<NativeMethods.pm_finalizeLibrary>();
                _logger?.Info($"Proactive-monitor library was loaded successfully from {_libraryFileName}");
                setupDone = true;
                return true;
            }
            catch (Exception e)
            {
                _logger?.Error(e, $"Failed to load library from {_libraryFileName}");
                return false;
            }
            finally
            {
                // Any exception leaves no partial state: the pointers are cleared and a partly
                // built loader is disposed.
                if (!setupDone)
                {
                    _initializeLibraryFunction = null;
                    _finalizeLibraryFunction = null;
                    _libraryHelper?.Dispose();
                    _libraryHelper = null;
                }
            }
        }


        /// <summary>
        /// Unloads proactive-monitor library DLL.
        /// </summary>
        /// <returns>Returns true if operation was successful, false otherwise</returns>
        private bool Unload()
        {
            if (_libraryHelper is null)
            {
                return false;
            }

            _logger?.Info($"Unloading library for {_libraryFileName}");
            _initializeLibraryFunction = null;
            _finalizeLibraryFunction = null;
            _libraryHelper.Dispose();
            _libraryHelper = null;
            return true;
        }

        /// <summary>
        /// Verify library file handling function (callback). This function checks if library file name is
        /// a full path and if user provided verification delegate, it is executed too.
        /// </summary>
        /// <param name="libraryFileName">Library file name containing absolute path</param>
        /// <returns>Returns true when file is verified successfully, false otherwise.</returns>
        private bool internalVerifyLibrary(string libraryFileName)
        {
            // A relative path is rejected before the user callback runs.
            if (!Path.IsPathFullyQualified(libraryFileName))
            {
                return false;
            }

            // A missing callback accepts the file. A callback rejects it only by returning false.
            return _libraryVerificationCallback?.Invoke(libraryFileName) != false;
        }
        #endregion
    }
}
