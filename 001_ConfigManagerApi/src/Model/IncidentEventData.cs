/*
 * Holds the incident id read from the "incident" JSON property.
 */
using Newtonsoft.Json;

namespace ConfigManagerApi.Model;

public class IncidentEventData
{
    [JsonProperty("incident")]
    public int Incident { get; set; }
}
