using System.Runtime.InteropServices;

namespace Jalvolor.Api.Interfaces;

/// <summary>
/// The library object that protectionmon_initializeLibrary hands back; ISelfProtectionManager is
/// queried from it.
/// </summary>
[ComImport]
[ComVisible(true)]
[Guid("50726F74-4D6F-6E49-6E74-668B77F10BD1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IProtectionMonLibrary
{
}
