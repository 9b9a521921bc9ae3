using System.Runtime.InteropServices;

namespace pm.api.constants
{
    /// <summary>
    /// Windows-compatible HRESULT handling utilities, constants and helpers similar to winerror.h HRESULT macros.
    /// </summary>
    /// <remarks>
    /// This class provides convenience constants, helper methods, severity predicates and facility identifiers for constructing and
    /// interpreting Windows HRESULT values. It is intended to mirror the behavior of the Windows winerror.h macros and functions,
    /// including success and failure predicates, severity and facility extraction, and facility-specific code. Additional small convenience
    /// functions are provided to construct facility-specific HRESULTs for success and error cases.
    /// </remarks>
    public static class HRESULT
    {
        #region Constants
        /// <summary>
        /// Severity occupies the top bit. Shifting 1 by 31 makes a failure HRESULT a negative int.
        /// </summary>
        private const int SEVERITY_BIT = 31;            // HRESULT severity bit
        private const int FACILITY_BIT = 16;            // HRESULT facility bits
        private const int SEVERITY_MASK = 0x1;          // Severity mask (1 bit)
        /// <summary>
        /// The facility uses bits 16 to 28.
        /// </summary>
        private const int FACILITY_MASK = 0x1FFF;       // Facility mask (13 bits)
        private const int SEVERITY_SUCCESS = 0;         // Success severity
        private const int SEVERITY_FAILURE = 1;         // Failure severity
        /// <summary>
        /// PM facility identifier used in HRESULT values.
        /// </summary>
        /// <remarks>
        /// Value 0x34A decimal is 842.
        /// </remarks>
        public const int PM_FACILITY = 0x34A;           //0x34A decimal is 842

        /// <summary>
        /// Standard HRESULT success value (S_OK).
        /// </summary>
        public static readonly int PM_S_OK = 0x00000000;
        /// <summary>
        /// Generic failure HRESULT in the PM facility.
        /// </summary>
        public static readonly int PM_E_FAIL = PM_E_HRESULT(1);
        /// <summary>
        /// Invalid parameter passed to a PM API.
        /// </summary>
        public static readonly int PM_E_INVALID_PARAM = PM_E_HRESULT(2);
        /// <summary>
        /// Operation attempted while the resource is already initialized.
        /// </summary>
        public static readonly int PM_E_ALREADY_INITIALIZED = PM_E_HRESULT(3);
        /// <summary>
        /// Operation attempted while the resource is not initialized.
        /// </summary>
        public static readonly int PM_E_NOT_INITIALIZED = PM_E_HRESULT(4);
        /// <summary>
        /// Operation attempted while the resource is already active.
        /// </summary>
        public static readonly int PM_E_ALREADY_ACTIVE = PM_E_HRESULT(5);
        /// <summary>
        /// Operation attempted while the resource is not active.
        /// </summary>
        public static readonly int PM_E_NOT_ACTIVE = PM_E_HRESULT(6);
        /// <summary>
        /// Provided buffer too small for requested operation.
        /// </summary>
        public static readonly int PM_E_BUFFER_TOO_SMALL = PM_E_HRESULT(7);
        /// <summary>
        /// Data not available.
        /// </summary>
        public static readonly int PM_E_NO_DATA = PM_E_HRESULT(8);
        #endregion
        #region Private Helper Methods
        /// <summary>
        /// Creates an HRESULT from a severity, facility, and code.
        /// </summary>
        /// <param name="severity">0 for success, 1 for failure.</param>
        /// <param name="facility">Facility identifier.</param>
        /// <param name="code">16-bit facility-specific error code.</param>
        /// <returns>32-bit HRESULT combining severity, facility, and code.</returns>
        private static int MAKE_HRESULT([In] int severity, [In] int facility, [In] int code) =>
            (int)((severity << SEVERITY_BIT) | (facility << FACILITY_BIT) | code);

        /// <summary>
        /// Extracts the severity bits from an HRESULT.
        /// </summary>
        /// <param name="value">HRESULT to inspect.</param>
        /// <returns>Severity value (0 = success, 1 = failure).</returns>
        private static int HRESULT_SEVERITY([In] int value) =>
            (value >> SEVERITY_BIT) & SEVERITY_MASK;

        /// <summary>
        /// Extracts the facility bits from an HRESULT.
        /// </summary>
        /// <param name="value">HRESULT to inspect.</param>
        /// <returns>Facility value encoded in the HRESULT.</returns>
        private static int HRESULT_FACILITY([In] int value) =>
            (value >> FACILITY_BIT) & FACILITY_MASK;

        /// <summary>
        /// Indicates whether an HRESULT represents a successful severity.
        /// </summary>
        /// <param name="value">HRESULT to test.</param>
        /// <returns>True when severity indicates success; otherwise false.</returns>
        private static bool HRESULT_SUCCESS([In] int value) =>
            HRESULT_SEVERITY(value) == SEVERITY_SUCCESS;

        /// <summary>
        /// Indicates whether an HRESULT represents a failure severity.
        /// </summary>
        /// <param name="value">HRESULT to test.</param>
        /// <returns>True when severity indicates failure; otherwise false.</returns>
        private static bool HRESULT_FAILURE([In] int value) =>
            HRESULT_SEVERITY(value) == SEVERITY_FAILURE;

        #endregion
        #region Public API
        /// <summary>
        /// Determines whether the provided HRESULT belongs to the PM facility.
        /// </summary>
        /// <param name="value">HRESULT to check.</param>
        /// <returns>True if the HRESULT's facility equals <see cref="PM_FACILITY"/>, otherwise false.</returns>
        public static bool IsPmHResult([In] int value) =>
            HRESULT_FACILITY(value) == PM_FACILITY;

        /// <summary>
        /// Constructs an HRESULT for the PM facility with the given code and severity.
        /// </summary>
        /// <param name="code">16-bit facility-specific code.</param>
        /// <param name="severity">Severity bit: use 0 for success, 1 for failure.</param>
        /// <returns>HRESULT value for the PM facility with the specified severity and code.</returns>
        public static int PM_HRESULT([In] int code, [In] int severity) =>
            MAKE_HRESULT(severity, PM_FACILITY, code);

        /// <summary>
        /// Constructs a success HRESULT for the PM facility using the provided code.
        /// </summary>
        /// <param name="code">16-bit facility-specific code.</param>
        /// <returns>HRESULT with success severity for the PM facility.</returns>
        public static int PM_S_HRESULT([In] int code) =>
            PM_HRESULT(code, SEVERITY_SUCCESS);

        /// <summary>
        /// Constructs an error HRESULT for the PM facility using the provided code.
        /// </summary>
        /// <param name="code">16-bit facility-specific code.</param>
        /// <returns>HRESULT with failure severity for the PM facility.</returns>
        public static int PM_E_HRESULT([In] int code) =>
            PM_HRESULT(code, SEVERITY_FAILURE);

        /// <summary>
        /// Indicates whether the provided HRESULT represents a successful severity.
        /// </summary>
        /// <param name="value">HRESULT to test.</param>
        /// <returns>True when severity indicates success; otherwise false.</returns>
        public static bool PM_HR_SUCCESS([In] int value) =>
            HRESULT_SUCCESS(value);

        /// <summary>
        /// Indicates whether the provided HRESULT represents a failure severity.
        /// </summary>
        /// <param name="value">HRESULT to test.</param>
        /// <returns>True when severity indicates failure; otherwise false.</returns>
        public static bool PM_HR_FAILURE([In] int value) =>
                    HRESULT_FAILURE(value);

        #endregion
    }
}
