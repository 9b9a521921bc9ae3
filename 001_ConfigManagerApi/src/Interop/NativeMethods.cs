using ConfigManagerApi.Interfaces.Consumer;
using ConfigManagerApi.Interfaces.Library;
using System.Runtime.InteropServices;

namespace ConfigManagerApi.Interop
{
    /// <summary>
    /// Delegate types for the two entry points the native library exports by name.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// These are export names, and they must match the native symbols exactly.
        /// </summary>
        public const string CM_INITIALIZE_LIBRARY = "cm_initializeLibrary";
        public const string CM_FINALIZE_LIBRARY = "cm_finalizeLibrary";

        /// <summary>
        /// Prototype for the CM_FINALIZE_LIBRARY method
        /// </summary>
        /// <returns>An HRESULT value. Returns S_OK if successful. Otherwise, returns an error code</returns>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int cm_finalizeLibrary();

        /// <summary>
        /// Prototype for the CM_INITIALIZE_LIBRARY method
        /// </summary>
        /// <param name="libraryConsumer">The object providing access to the consumer endpoint.</param>
        /// <param name="cmLibrary">Receives the library instance.</param>
        /// <returns>An HRESULT value. Returns S_OK if successful. Otherwise, returns an error code</returns>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int cm_initializeLibrary(
            [In][MarshalAs(UnmanagedType.Interface)] ICMConsumer libraryConsumer,
            [In][Out][MarshalAs(UnmanagedType.Interface)] ref ICMLibrary cmLibrary);
    }
}
