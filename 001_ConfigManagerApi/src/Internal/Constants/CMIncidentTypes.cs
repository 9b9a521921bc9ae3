/*
 * Numeric incident codes for the three fallback kinds, starting at 1.
 */
namespace ConfigManagerApi.Internal.Constants
{
    static internal class CMIncidentTypes
    {
        internal const int FallbackGlobalConfig = 1;
        internal const int FallbackSwgConfig = 2;
        internal const int FallbackUserProfile = 3;
    }
}
