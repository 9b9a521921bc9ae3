namespace pm.api.constants
{
    /// <summary>
    /// Class defining event GUIDs used for communication between the library and consumer.
    /// All event GUIDs are defined as static readonly fields of type System.Guid.
    /// </summary>
    public static class EventIds
    {
        /// <summary>
        /// Latency measurement result event GUID. This event is published when new latency result is available. Value: {504D6576-7400-88AA-1001-AABB00112201}
        /// </summary>
        public static readonly Guid PM_LATENCY_RESULT = new("504D6576-7400-88AA-1001-AABB00112201");

        /// <summary>
        /// OS Metrics event GUID. This event is published when new watchdog metrics are available. Value: {504D6576-7400-88AA-1001-AABB00112202}
        /// </summary>
        public static readonly Guid PM_OS_METRICS = new("504D6576-7400-88AA-1001-AABB00112202");

        /// <summary>
        /// Measurement error event GUID. This event is published when an error occurs during measurement. Value: {504D6576-7400-88AA-1001-AABB00112203}
        /// </summary>
        public static readonly Guid PM_MEASUREMENT_ERROR = new("504D6576-7400-88AA-1001-AABB00112203");
    };
}
