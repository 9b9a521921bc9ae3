/*
 * Parses an incident event's JSON payload once, in the constructor, and exposes it as a
 * CMIncident, mapping the numeric id again on each read of Incident.
 */
using Newtonsoft.Json;
using ConfigManagerApi.Constants;
using ConfigManagerApi.Model;

namespace ConfigManagerApi.Internal;

public class CMIncidentEvent
{
    private readonly IncidentEventData _parsedResult;
    public CMIncident? Incident => GetIncidentById(_parsedResult.Incident);

    /// <summary>
    /// Null input, or JSON that deserializes to null such as the literal null, throws
    /// JsonException; malformed JSON throws from DeserializeObject itself.
    /// </summary>
    public CMIncidentEvent(string eventData)
    {
        if (eventData == null)
        {
            throw new JsonException("Event data cannot be null.");
        }

        var parsedData = JsonConvert.DeserializeObject<IncidentEventData>(eventData);
        _parsedResult = parsedData ?? throw new JsonException($"Failed to deserialize incident event data: {eventData}");
    }

    /// <summary>
    /// Ids 1, 2 and 3 map to fallback incidents; anything else, including 0 when the JSON has no
    /// "incident" property, gives InvalidEvent.
    /// </summary>
    private static CMIncident GetIncidentById(int incidentId)
    {
        return incidentId switch
        {
            1 => CMIncident.FallbackGlobalConfig,
            2 => CMIncident.FallbackSwgConfig,
            3 => CMIncident.FallbackUserProfile,
            _ => CMIncident.InvalidEvent,
        };
    }
}
