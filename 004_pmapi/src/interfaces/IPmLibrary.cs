using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Main library COM interface. Library instance is returned during library initialization in <see cref="interop.NativeMethods.pm_initializeLibrary"/>
    /// as reference parameter (pmLibrary).
    /// </summary>
    /// <remarks>
    /// Library instance can be used to configure library, start/stop measurement and unload library.
    /// </remarks>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("504D6569-6E74-664C-6962-726172793A01")]
    public interface IPmLibrary
    {
        /// <summary>
        /// Initializes library.
        /// </summary>
        /// <param name="paramsJson">Optional JSON configuration string. Can be empty or null.</param>
        /// <remarks>
        /// Since there is no wait to pass configuration during ProactiveMonitor.dll load time, this function can be used
        /// to initialize configuration parameters that would otherwise passed before library initialization.
        /// </remarks>
        void initialize(
            [In]
            [MarshalAs(UnmanagedType.LPWStr)]
            string paramsJson
            );

        /// <summary>
        /// Configure the library configuration.
        /// </summary>
        /// <param name="configJson">JSON configuration string.</param>
        void configure(
            [In]
            [MarshalAs(UnmanagedType.LPWStr)]
            string configJson
            );

        /// <summary>
        /// Starts measurement threads.
        /// </summary>
        void start();

        /// <summary>
        /// Stop and terminate measurement threads.
        /// </summary>
        void stop();

        /// <summary>
        /// Uninitialize the library, stop threads and release any allocated resources.
        /// </summary>
        void uninitialize();
    }
}
