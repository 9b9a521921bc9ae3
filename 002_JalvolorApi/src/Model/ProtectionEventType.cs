/*
 * Starts at 1, so the default value 0 names no member.
 */
namespace Jalvolor.Api.Model;

public enum ProtectionEventType
{
    FilesystemBlock = 1,
    ProcessBlock = 2,
    RegistryBlock = 3
}
