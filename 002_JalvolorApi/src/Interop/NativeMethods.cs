/*
 * Holds the export names and stdcall delegate shapes for a native library's initialize and
 * finalize entry points, whose int results are marshaled as HRESULT error codes.
 */
using Jalvolor.Api.Interfaces;
using System.Runtime.InteropServices;

namespace Jalvolor.Api.Interop;

public static class NativeMethods
{
    public const string INITIALIZE_LIBRARY_FUNCTION_NAME = "protectionmon_initializeLibrary";
    public const string FINALIZE_LIBRARY_FUNCTION_NAME = "protectionmon_finalizeLibrary";

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.Error)]
    public delegate int protectionmon_finalizeLibrary();

    /// <summary>
    /// The consumer goes in as a COM interface, and the library's own interface comes back through
    /// the out parameter.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.Error)]
    public delegate int protectionmon_initializeLibrary(
        [In][MarshalAs(UnmanagedType.Interface)] IProtectionMonConsumer libraryConsumer,
        [MarshalAs(UnmanagedType.Interface)] out IProtectionMonLibrary library);
}
