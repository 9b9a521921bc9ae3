using Jalvolor.Api.Constants;

namespace Jalvolor.Api.Model;

/// <summary>
/// Values are single bits so operations combine; the uint base keeps the layout the native side
/// reads.
/// </summary>
[Flags]
public enum FsOperation : uint
{
    /// <summary>
    /// Performs no operation.
    /// </summary>
	None = 0U,

    /// <summary>
    /// Create operation.
    /// </summary>
	Create = 1U,

    /// <summary>
    /// Delete operation.
    /// </summary>
	Delete = 2U,

    /// <summary>
    /// Rename operation.
    /// </summary>
	Rename = 4U,

    /// <summary>
    /// Write operation.
    /// </summary>
	Write = 8U,

    /// <summary>
    /// Read operation.
    /// </summary>
	Read = 16U,

    /// <summary>
    /// Execute operation.
    /// </summary>
	Execute = 32U,

    /// <summary>
    /// Set attributes operation.
    /// </summary>
    SetAttributes = 64U,

    /// <summary>
    /// Set security operation.
    /// </summary>
    SetSecurity = 128U,

    /// <summary>
    /// Set reparse point operation.
    /// </summary>
    SetReparsePoint = 256U,

    /// <summary>
    /// Create hardlink operation.
    /// </summary>
    CreateHardlink = 512U,

    /// <summary>
    /// Operation that matches all operations except Read.
    /// </summary>
	AllExceptRead = Create | Delete | Rename | Write | Execute | SetAttributes | SetSecurity | SetReparsePoint | CreateHardlink,

    /// <summary>
    /// Operation that matches all operations (including Read).
    /// </summary>
    AllIncludingRead = AllExceptRead | Read,
}
