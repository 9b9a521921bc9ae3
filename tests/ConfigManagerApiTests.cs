/*
 * Exercises ConfigManagerApi through its public calls and the COM interfaces its consumer
 * implements. Covered are initialize against a library that can't be loaded or that the
 * verification callback refuses, and the results of calls made before initialize. Also covered are
 * event delivery through ICMEvents, the two-step name query of ICMConsumer.getName, debug log
 * forwarding, the configuration id table, result naming and the JSON names of the initialize
 * parameters. TestEvent plays the native event object and follows the same size-query protocol
 * that getName is checked against.
 */
using System.Runtime.InteropServices;
using ConfigManagerApi;
using ConfigManagerApi.Constants;
using ConfigManagerApi.Consumer;
using ConfigManagerApi.Interfaces.Consumer;
using ConfigManagerApi.Interfaces.Library;
using ConfigManagerApi.Internal;
using ConfigManagerApi.Internal.Constants;
using ConfigManagerApi.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tests;

public class ConfigManagerApiTests
{
    /// <summary>The native library's event object, as ICMEvents.onEvent receives it.</summary>
    private sealed class TestEvent(Guid id, string data, int? sizeQueryError = null) : ICMEvent
    {
        public void getEventId(out Guid eventId) => eventId = id;

        /// <summary>
        /// A call with a null buffer, or with a size below the data's length, writes the needed
        /// size back and fails with CM_E_BUFFER_TOO_SMALL; a retry with enough room receives the
        /// data. Sizes count characters, not bytes: for "{\"incident\":2}" the reported size is 14
        /// and Marshal.Copy fills 28 bytes, with no terminator written.
        /// </summary>
        public void getEventData(IntPtr buffer, ref ulong bufferSize)
        {
            // With sizeQueryError set, every call fails with that HRESULT before any size is
            // written back, modelling a size query that itself fails.
            if (sizeQueryError is int hr)
            {
                throw new COMException("size query failed", hr);
            }
            // Empty data also takes this branch: the size written back is 0 and the call still
            // throws. The zero-size test expects the consumer to report that as
            // CM_E_INVALID_PARAMETER.
            if (buffer == IntPtr.Zero || bufferSize < (ulong)data.Length)
            {
                bufferSize = (ulong)data.Length;
                throw new COMException("buffer too small", CMResults.CM_E_BUFFER_TOO_SMALL);
            }
            Marshal.Copy(data.ToCharArray(), 0, buffer, data.Length);
            bufferSize = (ulong)data.Length;
        }
    }

    [Fact]
    public void Initialize_WithNoLoadableLibrary_FailsAndLeavesNothingLoaded()
    {
        var asked = new List<string>();
        // The verification callback records every file name it is asked about and approves each
        // one.
        var api = new ConfigManagerAPI("consumer", "/no/such/cmlib.so", name => { asked.Add(name); return true; });

        // A failed initialize returns false rather than throwing and keeps nothing from the
        // attempt. The second call asks the callback again, so the list holds the path twice.
        Assert.False(api.initialize("tenant", "device", "user", "/tmp"));
        Assert.False(api.initialize("tenant", "device", "user", "/tmp"));
        Assert.Equal(new[] { "/no/such/cmlib.so", "/no/such/cmlib.so" }, asked);

        // The test assembly exists on disk, so the refusal is the only thing that can fail this
        // initialize; the callback is asked exactly once.
        var existing = typeof(ConfigManagerApiTests).Assembly.Location;
        var refusedAsked = 0;
        var refusing = new ConfigManagerAPI("consumer", existing, _ => { refusedAsked++; return false; });
        Assert.False(refusing.initialize("tenant", "device", "user", "/tmp"));
        Assert.Equal(1, refusedAsked);
    }

    [Fact]
    public void Calls_BeforeInitialize_Fail()
    {
        var api = new ConfigManagerAPI("consumer", "/no/such/cmlib.so");

        // Before initialize, each call reports failure through its return value: false, or an
        // empty string for getConfiguration.
        Assert.False(api.unInitialize());
        Assert.False(api.refresh("tenant", "device", "user", "/tmp"));
        Assert.False(api.updateConfiguration(CMConfigurationSource.Global, "{}"));
        Assert.Equal("", api.getConfiguration(CMConfigurationSource.Global));
    }

    [Fact]
    public void OnEvent_RaisesIncidentWithItsData()
    {
        var consumer = new CMConsumer("consumer");
        var received = new List<(CMEvent, string)>();
        consumer.OnEvent += (e, data) => received.Add((e, data));

        ((ICMEvents)consumer).onEvent(new TestEvent(CMEventIds.CM_INCIDENT, "{\"incident\":2}"));

        // The consumer reads the data through the size-query protocol and raises OnEvent once,
        // with CMEvent.Incident and the data unchanged.
        Assert.Equal(new[] { (CMEvent.Incident, "{\"incident\":2}") }, received);
    }

    [Fact]
    public void OnEvent_Failures_AreReportedAsTheCodeSays()
    {
        var consumer = new CMConsumer("consumer");
        var raised = false;
        consumer.OnEvent += (_, _) => raised = true;
        var events = (ICMEvents)consumer;

        // Failures surface as COMException carrying the HRESULT the native caller would receive.
        // An unknown event id gives CM_E_INVALID_PARAMETER.
        var unknown = Assert.Throws<COMException>(() => events.onEvent(new TestEvent(Guid.NewGuid(), "{}")));
        Assert.Equal(CMResults.CM_E_INVALID_PARAMETER, unknown.HResult);

        var zeroSize = Assert.Throws<COMException>(() => events.onEvent(new TestEvent(CMEventIds.CM_INCIDENT, "")));
        Assert.Equal(CMResults.CM_E_INVALID_PARAMETER, zeroSize.HResult);

        // An error from the size query is passed on as it is, not replaced by
        // CM_E_INVALID_PARAMETER.
        var noData = Assert.Throws<COMException>(() => events.onEvent(new TestEvent(CMEventIds.CM_INCIDENT, "{}", CMResults.CM_E_NO_DATA)));
        Assert.Equal(CMResults.CM_E_NO_DATA, noData.HResult);

        var nullEvent = Assert.Throws<COMException>(() => events.onEvent(null!));
        Assert.Equal(CMResults.CM_E_INVALID_PARAMETER, nullEvent.HResult);

        // None of the failing events reaches the subscribers.
        Assert.False(raised);
    }

    [Theory]
    [InlineData("{\"incident\":1}", CMIncident.FallbackGlobalConfig)]
    [InlineData("{\"incident\":2}", CMIncident.FallbackSwgConfig)]
    [InlineData("{\"incident\":3}", CMIncident.FallbackUserProfile)]
    [InlineData("{\"incident\":4}", CMIncident.InvalidEvent)]
    public void IncidentEvent_MapsIncidentIds(string data, CMIncident expected)
    {
        // Incident numbers 1 to 3 map to the three fallbacks, and 4 gives InvalidEvent.
        Assert.Equal(expected, new CMIncidentEvent(data).Incident);
    }

    [Fact]
    public void IncidentEvent_RejectsNullData()
    {
        // Both a null string and the JSON literal null fail with JsonException rather than
        // yielding an empty event.
        Assert.Throws<JsonException>(() => new CMIncidentEvent(null!));
        Assert.Throws<JsonException>(() => new CMIncidentEvent("null"));
    }

    [Fact]
    public void GetName_AnswersSizeQueryThenCopiesTheName()
    {
        ICMConsumer consumer = new CMConsumer("agent");
        // getName takes the size as a pointer to a 64-bit count, so the test keeps that count in
        // unmanaged memory.
        var size = Marshal.AllocHGlobal(sizeof(long));
        var buffer = Marshal.AllocHGlobal(16);
        try
        {
            Marshal.WriteInt64(size, 0);
            // A null buffer with size 0 is a size query. It fails with CM_E_BUFFER_TOO_SMALL and
            // writes 5, the length of "agent" without a terminator.
            var query = Assert.Throws<COMException>(() => consumer.getName(IntPtr.Zero, size));
            Assert.Equal(CMResults.CM_E_BUFFER_TOO_SMALL, query.HResult);
            Assert.Equal(5, Marshal.ReadInt64(size));

            // Bytes 8 to 15 are first filled with ones so the terminator check can't pass by
            // chance. Afterwards the UTF-16 character at byte offset 10, just past the five
            // characters, reads 0 while size still says 5. So getName writes a terminator beyond
            // the count it reports.
            Marshal.WriteInt64(buffer, 8, -1);
            consumer.getName(buffer, size);
            Assert.Equal("agent", Marshal.PtrToStringUni(buffer, 5));
            Assert.Equal(0, Marshal.ReadInt16(buffer, 10));
            Assert.Equal(5, Marshal.ReadInt64(size));

            // A null size pointer is rejected with CM_E_INVALID_PARAMETER even when the buffer is
            // valid.
            var noSize = Assert.Throws<COMException>(() => consumer.getName(buffer, IntPtr.Zero));
            Assert.Equal(CMResults.CM_E_INVALID_PARAMETER, noSize.HResult);
        }
        finally
        {
            Marshal.FreeHGlobal(size);
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void LogMessage_ReachesOnDebugLogMessage()
    {
        var consumer = new CMConsumer("consumer");
        var messages = new List<(DebugLogSeverity, string)>();
        consumer.OnDebugLogMessage += (severity, message) => messages.Add((severity, message));

        ((ICMDebugLogCallback)consumer).logMessage(DebugLogSeverity.Warning, "disk low");

        Assert.Equal(new[] { (DebugLogSeverity.Warning, "disk low") }, messages);
    }

    [Fact]
    public void Configurations_MapEverySourceToItsOwnId()
    {
        // Every CMConfigurationSource value goes through GetGuid, and equal counts before and
        // after Distinct show that no two sources share an id.
        var ids = Enum.GetValues<CMConfigurationSource>().Select(CMConfigurations.GetGuid).ToList();

        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.Equal(CMConfigurationSourceIds.CM_CONFIG_ID_DPC_POLICY, CMConfigurations.GetGuid(CMConfigurationSource.DpcPolicy));
    }

    [Fact]
    public void Results_ToString_NamesKnownCodes()
    {
        // Pins the numeric value of one code. Unknown codes are named UNKNOWN_RESULT followed by
        // the value in eight hex digits.
        Assert.Equal(unchecked((int)0x81AA0007), CMResults.CM_E_NO_DATA);
        Assert.Equal("CM_E_NO_DATA", CMResults.ToString(CMResults.CM_E_NO_DATA));
        Assert.Equal("CM_S_OK", CMResults.ToString(CMResults.CM_S_OK));
        Assert.Equal("UNKNOWN_RESULT(0x80004005)", CMResults.ToString(unchecked((int)0x80004005)));
    }

    [Fact]
    public void InitializeParams_SerializeUnderNativeNames()
    {
        var json = JObject.Parse(JsonConvert.SerializeObject(new ConfigManagerInitializeParams
        {
            TenantId = "headoffice",
            DeviceId = "PC7645",
            UserId = "001",
            WorkDirectoryPath = "c:/programdata/app",
        }));

        // The properties serialize under camel-case names, and the count of four shows that
        // nothing else is written.
        Assert.Equal("headoffice", (string?)json["tenantId"]);
        Assert.Equal("PC7645", (string?)json["deviceId"]);
        Assert.Equal("001", (string?)json["userId"]);
        Assert.Equal("c:/programdata/app", (string?)json["workDirectoryPath"]);
        Assert.Equal(4, json.Count);
    }
}
