// Stand-in for the outside usl library (usl.com.Helper), which can't be had here.
// Only the members that the four libraries call.
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace usl.com;

[SupportedOSPlatform("windows")]
public static class Helper
{
    /// <summary>
    /// Queries the COM object for T's IID. The result is a reference of its own, which the caller
    /// releases separately from the object it was queried from. Throws when the object lacks T.
    /// </summary>
    public static T QueryInterface<T>(object comObject) where T : class
    {
        var unknown = Marshal.GetIUnknownForObject(comObject);
        try
        {
            var iid = typeof(T).GUID;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unknown, in iid, out var queried));
            try
            {
                return (T)Marshal.GetUniqueObjectForIUnknown(queried);
            }
            finally
            {
                Marshal.Release(queried);
            }
        }
        finally
        {
            Marshal.Release(unknown);
        }
    }
}
