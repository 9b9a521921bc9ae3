/*
 * Gives each incident kind a human-readable text through its Description attribute, taking the
 * text from the matching CMIncidentConstants string so the enum and the constants always show the
 * same wording.
 */
using System.ComponentModel;

namespace ConfigManagerApi.Constants
{
    public enum CMIncident
    {
        [Description(CMIncidentConstants.InvalidEvent)]
        InvalidEvent,
        [Description(CMIncidentConstants.MissingEventId)]
        MissingEventId,
        [Description(CMIncidentConstants.MissingEventData)]
        MissingEventData,
        [Description(CMIncidentConstants.UnhandledEvent)]
        UnhandledEvent,
        [Description(CMIncidentConstants.FallbackGlobalConfig)]
        FallbackGlobalConfig,
        [Description(CMIncidentConstants.FallbackSwgConfig)]
        FallbackSwgConfig,
        [Description(CMIncidentConstants.FallbackUserProfile)]
        FallbackUserProfile
    }
}
