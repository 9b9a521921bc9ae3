/*
 * Holds the fixed identifiers and result codes shared with the native library. CMConfigurations
 * turns a CMConfigurationSource into the Guid that is passed to the configuration interface, and
 * CMEvents does the reverse lookup from an event Guid to a CMEvent. CMResults builds HRESULT-style
 * status codes from a severity bit, the facility value and a small code, offers checks on those
 * fields, and names known codes for logging. ConfigManagerAPI uses GetGuid, CM_S_OK, CM_E_NO_DATA,
 * CM_E_BUFFER_TOO_SMALL and ToString.
 */
using System;
using System.Collections.Generic;
using ConfigManagerApi.Constants;

namespace ConfigManagerApi.Internal.Constants
{
    /// <summary>
    /// These fixed values are what CMConfigurations maps each source to and what
    /// updateConfiguration and getConfiguration pass by ref to the library.
    /// </summary>
    public static class CMConfigurationSourceIds
    {
        public static readonly Guid CM_CONFIG_ID_SDPV1_GLOBAL = new Guid("434D6366-6700-5344-5076-31476C6F626C");
        public static readonly Guid CM_CONFIG_ID_SDPV2_GLOBAL = new Guid("434D6366-6700-5344-5076-32476C6F626C");
        public static readonly Guid CM_CONFIG_ID_GLOBAL = new Guid("434D6366-6700-476C-6F62-616C00000000");
        public static readonly Guid CM_CONFIG_ID_SDPV1_SWG = new Guid("434D6366-6700-5344-5076-315377670000");
        public static readonly Guid CM_CONFIG_ID_SDPV2_SWG = new Guid("434D6366-6700-5344-5076-325377670000");
        public static readonly Guid CM_CONFIG_ID_SWG = new Guid("434D6366-6700-5377-6700-000000000000");
        public static readonly Guid CM_CONFIG_ID_SDPV1_USER_PROFILE = new Guid("434D6366-6700-5344-5076-315573725066");
        public static readonly Guid CM_CONFIG_ID_SDPV2_USER_PROFILE = new Guid("434D6366-6700-5344-5076-325573725066");
        public static readonly Guid CM_CONFIG_ID_USER_PROFILE = new Guid("434D6366-6700-5573-7250-666C00000000");
        public static readonly Guid CM_CONFIG_ID_SDPV1_DPC_POLICY = new Guid("434D6366-6700-5344-5076-31447063506C");
        public static readonly Guid CM_CONFIG_ID_DPC_POLICY = new Guid("434D6366-6700-4470-6350-6C6379000000");
    }

    public static class CMConfigurations
    {
        /// <summary>
        /// Eleven entries, each source mapped to its own Guid; a source added to the enum needs an
        /// entry here, or GetGuid fails for it.
        /// </summary>
        private static readonly Dictionary<CMConfigurationSource, Guid> _configSourceToGuid = new()
        {
            {CMConfigurationSource.SDPV1Global, CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_GLOBAL},
            {CMConfigurationSource.SDPV2Global, CMConfigurationSourceIds.CM_CONFIG_ID_SDPV2_GLOBAL},
            {CMConfigurationSource.Global, CMConfigurationSourceIds.CM_CONFIG_ID_GLOBAL},
            {CMConfigurationSource.SDPV1Swg, CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_SWG},
            {CMConfigurationSource.SDPV2Swg, CMConfigurationSourceIds.CM_CONFIG_ID_SDPV2_SWG},
            {CMConfigurationSource.Swg, CMConfigurationSourceIds.CM_CONFIG_ID_SWG},
            {CMConfigurationSource.SDPV1UserProfile, CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_USER_PROFILE},
            {CMConfigurationSource.SDPV2UserProfile, CMConfigurationSourceIds.CM_CONFIG_ID_SDPV2_USER_PROFILE},
            {CMConfigurationSource.UserProfile, CMConfigurationSourceIds.CM_CONFIG_ID_USER_PROFILE},
            {CMConfigurationSource.SDPV1DpcPolicy, CMConfigurationSourceIds.CM_CONFIG_ID_SDPV1_DPC_POLICY},
            {CMConfigurationSource.DpcPolicy, CMConfigurationSourceIds.CM_CONFIG_ID_DPC_POLICY}
        };

        /// <summary>
        /// The indexer throws KeyNotFoundException for an unmapped source instead of returning an
        /// empty Guid.
        /// </summary>
        public static Guid GetGuid(CMConfigurationSource source)
        {
            return _configSourceToGuid[source];
        }        
    }

    public static class CMEventIds
    {
        public static readonly Guid CM_INCIDENT = new Guid("434D6576-7400-43E4-A6AA-DE9AE8A2B770");
    }

    public static class CMEvents
    {
        /// <summary>
        /// Only the Incident event is mapped, so every other Guid is unknown to GetEventType.
        /// </summary>
        private static readonly Dictionary<ConfigManagerApi.Constants.CMEvent, Guid> _eventTypeToGuid = new()
        {
            {ConfigManagerApi.Constants.CMEvent.Incident, CMEventIds.CM_INCIDENT}
        };

        /// <summary>
        /// Linear reverse lookup over the map; an unknown Guid returns null rather than throwing.
        /// </summary>
        public static ConfigManagerApi.Constants.CMEvent? GetEventType(Guid guid)
        {
            foreach (var kvp in _eventTypeToGuid)
            {
                if (kvp.Value == guid)
                {
                    return kvp.Key;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Results follow the HRESULT layout: bit 31 is severity, bits 16 and up hold the facility, the
    /// low bits the code.
    /// </summary>
    public static class CMResults
    {
        private const int CM_FACILITY = 426;

        private const int SEVERITY_SUCCESS = 0;
        private const int SEVERITY_FAILURE = 1;

        /// <summary>
        /// Success codes with a nonzero code, so comparing only with CM_S_OK treats them as
        /// failures.
        /// </summary>
        public static readonly int CM_S_CANCELLED = CM_S_HRESULT(1);
        public static readonly int CM_S_PENDING   = CM_S_HRESULT(2);

        public static readonly int CM_E_FAIL                    = CM_E_HRESULT(1);
        public static readonly int CM_E_INVALID_PARAMETER       = CM_E_HRESULT(2);
        public static readonly int CM_E_INVALID_PARAMETER_MIX   = CM_E_HRESULT(3);
        public static readonly int CM_E_ALREADY_INITIALIZED     = CM_E_HRESULT(4);
        public static readonly int CM_E_NOT_INITIALIZED         = CM_E_HRESULT(5);
        public static readonly int CM_E_NOT_IMPLEMENTED         = CM_E_HRESULT(6);
        public static readonly int CM_E_NO_DATA                 = CM_E_HRESULT(7);
        public static readonly int CM_E_BUFFER_TOO_SMALL        = CM_E_HRESULT(8);
        public static readonly int CM_E_BAD_DATA                = CM_E_HRESULT(9);

        /// <summary>
        /// Plain zero with no facility, unlike the other codes built here.
        /// </summary>
        public const int CM_S_OK = 0;
        
        /// <summary>
        /// Worked example: code 7 with failure severity gives (1 &lt;&lt; 31) | (426 &lt;&lt; 16) |
        /// 7 = 0x81AA0007, the value of CM_E_NO_DATA, a negative int.
        /// </summary>
        private static int MAKE_HRESULT(int severity, int facility, int code)
        {
            return (severity << 31) | (facility << 16) | code;
        }

        public static int CM_S_HRESULT(int code)
        {
            return MAKE_HRESULT(SEVERITY_SUCCESS, CM_FACILITY, code);
        }

        public static int CM_E_HRESULT(int code)
        {
            return MAKE_HRESULT(SEVERITY_FAILURE, CM_FACILITY, code);
        }

        /// <summary>
        /// The shift is arithmetic, so a failure value shifts to -1, and masking with 1 keeps only
        /// the severity bit.
        /// </summary>
        public static bool CM_HR_SUCCESS(int hr)
        {
            return ((hr >> 31) & 0x1) == SEVERITY_SUCCESS;
        }

        public static bool CM_HR_FAIL(int hr)
        {
            return ((hr >> 31) & 0x1) == SEVERITY_FAILURE;
        }

        /// <summary>
        /// Masks 11 bits of facility; 426 is 0x1AA, so 0x81AA0007 matches and 0 does not.
        /// </summary>
        public static bool IS_CM_HR(int value)
        {
            return ((value >> 16) & 0x7FF) == CM_FACILITY;
        }

        /// <summary>
        /// Static initializers run in textual order, so this table must stay below the fields it
        /// reads; placed above them they would all still be zero, and the duplicate keys would
        /// throw when the type loads.
        /// </summary>
        private static readonly Dictionary<int, string> _resultToString = new()
        {
            {CM_S_OK, nameof(CM_S_OK)},
            {CM_S_CANCELLED, nameof(CM_S_CANCELLED)},
            {CM_S_PENDING, nameof(CM_S_PENDING)},
            {CM_E_FAIL, nameof(CM_E_FAIL)},
            {CM_E_INVALID_PARAMETER, nameof(CM_E_INVALID_PARAMETER)},
            {CM_E_INVALID_PARAMETER_MIX, nameof(CM_E_INVALID_PARAMETER_MIX)},
            {CM_E_ALREADY_INITIALIZED, nameof(CM_E_ALREADY_INITIALIZED)},
            {CM_E_NOT_INITIALIZED, nameof(CM_E_NOT_INITIALIZED)},
            {CM_E_NOT_IMPLEMENTED, nameof(CM_E_NOT_IMPLEMENTED)},
            {CM_E_NO_DATA, nameof(CM_E_NO_DATA)},
            {CM_E_BUFFER_TOO_SMALL, nameof(CM_E_BUFFER_TOO_SMALL)},
            {CM_E_BAD_DATA, nameof(CM_E_BAD_DATA)}
        };

        /// <summary>
        /// Unknown values are formatted in hex, e.g. code 99 with failure severity gives
        /// "UNKNOWN_RESULT(0x81AA0063)".
        /// </summary>
        public static string ToString(int result)
        {
            if (!_resultToString.TryGetValue(result, out string? resultString))
            {
                return $"UNKNOWN_RESULT(0x{result:X})";
            }
            return resultString;
        }
    }
}
