// Stand-in for the outside usl library (usl.library_loader.LibraryLoader), which can't be had here.
// Only the members that the four libraries call.
using System.Runtime.InteropServices;
using NLog;

namespace usl.library_loader;

/// <summary>
/// Loads a native library for the lifetime of this object and resolves its exports as delegates.
/// </summary>
public sealed class LibraryLoader : IDisposable
{
    private readonly string _libraryFileName;
    private readonly ILogger? _logger;
    private IntPtr _handle;

    public LibraryLoader(string libraryFileName, ILogger? logger)
        : this(libraryFileName, null, logger)
    {
    }

    /// <summary>
    /// Asks the verification callback with the file name before the file is loaded; a false
    /// answer, or a file that can't be loaded, fails the constructor with an exception.
    /// </summary>
    public LibraryLoader(string libraryFileName, Func<string, bool>? verificationCallback, ILogger? logger)
    {
        _libraryFileName = libraryFileName;
        _logger = logger;

        if (verificationCallback is not null && !verificationCallback(libraryFileName))
        {
            throw new InvalidOperationException($"Library verification failed: {libraryFileName}");
        }

        _handle = NativeLibrary.Load(libraryFileName);
        _logger?.Debug($"Loaded library {libraryFileName}");
    }

    /// <summary>
    /// Resolves an export as a delegate of type T. Without a name, the delegate type's own name is
    /// the export's name. A missing export throws EntryPointNotFoundException.
    /// </summary>
    public T LoadFunction<T>(string? functionName = null) where T : Delegate
    {
        var name = functionName ?? typeof(T).Name;
        var address = NativeLibrary.GetExport(_handle, name);
        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
        {
            return;
        }

        NativeLibrary.Free(_handle);
        _handle = IntPtr.Zero;
        _logger?.Debug($"Freed library {_libraryFileName}");
    }
}
