/*
 * Holds the display strings used as Description attributes on the CMIncident members, one string
 * per member; being const, they are compiled into each place that uses them.
 */
namespace ConfigManagerApi.Constants
{
    public class CMIncidentConstants
    {
        public const string InvalidEvent = "Invalid Event";
        public const string MissingEventId = "Missing Event ID";
        public const string MissingEventData = "Missing Event Data";
        public const string UnhandledEvent = "Unhandled Event";
        public const string FallbackGlobalConfig = "Fallback Global Config";
        public const string FallbackSwgConfig = "Fallback Swg Config";
        public const string FallbackUserProfile = "Fallback User Profile";
    }
}
