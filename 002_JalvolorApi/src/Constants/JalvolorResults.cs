namespace Jalvolor.Api.Constants;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using usl.com;

/// <summary>
/// Result codes used by the native Jalvolor helper COM component.
/// </summary>
public static class JalvolorResults
{
    /// <summary>Result codes facility value passed to <see cref="HRESULT.MakeSuccess"/> and <see cref="HRESULT.MakeError"/>.</summary>
    private const uint Facility = 1281;

    /// <summary>
    /// Only S_OK is a compile-time constant; the other codes are built at runtime from the
    /// facility, so they cannot be used as switch case labels.
    /// </summary>
    public const int S_OK = 0; // Operation completed successfully. No error or cancellation info returned.
    public static readonly int S_CANCELLED = S_HRESULT(1); // Operation successfully cancelled by the caller.
    /// <summary>
    /// S_CANCELLED and S_PENDING are success codes; code that treats only S_OK as success, as the
    /// wrapper does, will count them as failures.
    /// </summary>
    public static readonly int S_PENDING = S_HRESULT(2); // The system is in the middle of an asynchronous operation, which hasn't
    // completed yet. By convention, this error is treated as a non-failure (S_OK).
    public static readonly int E_FAIL = E_HRESULT(1); // Unspecified error.
    public static readonly int E_INVALID_PARAMETER = E_HRESULT(2); // One or more required parameters for this function were not provided.
    public static readonly int E_INVALID_PARAMETER_MIX = E_HRESULT(3); // Two or more mutually exclusive parameters were provided.
    public static readonly int E_ALREADY_INITIALIZED = E_HRESULT(4);
    public static readonly int E_NOT_INITIALIZED = E_HRESULT(5);
    public static readonly int E_NOT_IMPLEMENTED = E_HRESULT(6);
    public static readonly int E_INVALID_CONFIG = E_HRESULT(7); // One or more configuration elements are malformed and not acceptable. Fully blown validation error.
    public static readonly int E_BAD_STATE = E_HRESULT(8); // Resource is in the bad state.
    public static readonly int E_STOP_FAILED = E_HRESULT(9); // Failed to stop.
    public static readonly int E_MEMORY_BLOCK_TOO_SMALL = E_HRESULT(10);
    public static readonly int E_NOT_FOUND = E_HRESULT(11);
    public static readonly int E_NO_MORE_ENTRIES = E_HRESULT(12); // No more entries available.
    public static readonly int E_NOT_SUPPORTED = E_HRESULT(13);
    public static readonly int E_BUFFER_TOO_SMALL = E_HRESULT(14);
    public static readonly int E_BAD_DATA = E_HRESULT(15); // Data is found acceptable in principle but not valid in the current context (e.g.: parameters are bad)
    public static readonly int E_PARSING_FAILED = E_HRESULT(16);
    public static readonly int E_FS_IO_ERROR = E_HRESULT(17);
    public static readonly int E_SIZE_MISMATCH = E_HRESULT(18);
    public static readonly int E_NO_DATA = E_HRESULT(19); // No more data available.
    public static readonly int E_FAILED_STOP_DRIVER = E_HRESULT(20);
    public static readonly int E_FAILED_UNREGISTER_DRIVER = E_HRESULT(21);
    public static readonly int E_FAILED_START_DRIVER = E_HRESULT(22);
    public static readonly int E_DRIVER_INSTALLATION_FAILED = E_HRESULT(23);
    public static readonly int E_FAILED_CONNECT_DRIVER = E_HRESULT(24);
    public static readonly int E_FAILED_SEND_PROTECTION_RULES = E_HRESULT(25);
    /// <summary>
    /// Codes 26 to 31 are not declared, so NameOf returns "UNKNOWN" for them.
    /// </summary>
    public static readonly int E_SAME_CONFIG = E_HRESULT(32);
    public static readonly int E_FAILED_TO_SEND_DRIVE_TRANSLATION_TABLE = E_HRESULT(33);

    private static int S_HRESULT(uint code)
    {
        return (int)HRESULT.MakeSuccess(Facility, code);
    }

    private static int E_HRESULT(uint code)
    {
        return (int)HRESULT.MakeError(Facility, code);
    }

    /// <summary>
    /// Returns the constant name (e.g. "E_NO_DATA", "S_OK") for a given HRESULT value,
    /// or "UNKNOWN" when the value is not one of the declared constants.
    /// </summary>
    public static string NameOf(int hr)
    {
        return _names.TryGetValue(hr, out var name) ? name : "UNKNOWN";
    }

    /// <summary>
    /// Only public static int fields are collected; the private Facility is a uint and stays out.
    /// If two constants had the same value, the first one found would supply the name.
    /// </summary>
    private static readonly Dictionary<int, string> _names = typeof(JalvolorResults)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(int))
        .GroupBy(f => (int)f.GetValue(null)!)
        .ToDictionary(g => g.Key, g => g.First().Name);
}
