using Jalvolor.Api.Constants;

namespace Jalvolor.Api.Model;

/// <summary>
/// All sets every bit of the uint, including bits above ReplaceKey, so it also matches operations
/// added later.
/// </summary>
[Flags]
public enum RegOperation : uint
{
    /// <summary>
    /// Represents no registry operation.
    /// </summary>
    None = 0U,

    /// <summary>
    /// Represents registry key create operation.
    /// </summary>
    CreateKey = 1U,

    /// <summary>
    /// Represents registry key delete operation.
    /// </summary>
    DeleteKey = 2U,

    /// <summary>
    /// Represents registry key rename operation.
    /// </summary>
    RenameKey = 4U,

    /// <summary>
    /// Represents registry key set value operation.
    /// </summary>
    SetValue = 8U,

    /// <summary>
    /// Represents registry key delete value operation.
    /// </summary>
    DeleteValue = 16U,

    /// <summary>
    /// Represents registry key set information operation.
    /// </summary>
    SetInformation = 32U,

    /// <summary>
    /// Represents registry key security set operation.
    /// </summary>
    SetKeySecurity = 64U,

    /// <summary>
    /// Represents registry key load operation.
    /// </summary>
    LoadKey = 128U,

    /// <summary>
    /// Represents registry key unload operation.
    /// </summary>
    UnloadKey = 256U,

    /// <summary>
    /// Represents registry key restore operation.
    /// </summary>
    RestoreKey = 512U,

    /// <summary>
    /// Represents registry key replace operation.
    /// </summary>
    ReplaceKey = 1024U,

    /// <summary>
    /// Represents the core registry operations that create, delete, rename keys and set or delete values.
    /// </summary>
    CoreWriteDelete = (CreateKey | DeleteKey | RenameKey | SetValue | DeleteValue),


    /// <summary>
    /// Represents set of all registry operations.
    /// </summary>
    All = uint.MaxValue,
}
