using pm.api.constants;
using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Interface for the debug log callback object which is passed into library during library initialization.
    /// </summary>
    [ComImport, ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("504D6569-6E74-6644-6562-756743623801")]
    public interface IPmDebugLogCallback
    {
        /// <summary>
        /// Log message provided by library.
        /// </summary>
        /// <param name="messageSeverity">Log message severity</param>
        /// <param name="message">Log message</param>
        void logMessage(
            [In, MarshalAs(UnmanagedType.U4)]
            LogSeverity messageSeverity,
            [In]
            [MarshalAs(UnmanagedType.LPWStr)]
            string message
            );

    }
}
