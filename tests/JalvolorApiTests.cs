/*
 * Exercises Jalvolor.Api: JalvolorApi's results when its library can't be loaded and after
 * Dispose, and ProtectionMonConsumer's conversion of event types into typed event objects. Also
 * covered are the consumer's getName size query, debug log forwarding, result naming and the JSON
 * form of SelfProtectionConfig. TestProtectionEvent plays the native event object with the same
 * size-query protocol as the ConfigManagerApi tests. Deliver sends one event through a fresh
 * consumer and returns what subscribers saw.
 */
using System.Runtime.InteropServices;
using Jalvolor.Api;
using Jalvolor.Api.Constants;
using Jalvolor.Api.Consumer;
using Jalvolor.Api.Interfaces;
using Jalvolor.Api.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Tests;

public class JalvolorApiTests
{
    /// <summary>The native library's event object, as onProtectionEvent receives it.</summary>
    private sealed class TestProtectionEvent(ProtectionEventType type, string data) : IProtectionEvent
    {
        public void getEventType(out ProtectionEventType eventType) => eventType = type;

        /// <summary>
        /// A null buffer or a size that is too small gets the needed character count back with
        /// E_BUFFER_TOO_SMALL. A retry gets the characters, with no terminator. Here the size is a
        /// ref ulong rather than a pointer.
        /// </summary>
        public void getEventData(nint buffer, ref ulong bufferSize)
        {
            if (buffer == nint.Zero || bufferSize < (ulong)data.Length)
            {
                bufferSize = (ulong)data.Length;
                throw new COMException("buffer too small", JalvolorResults.E_BUFFER_TOO_SMALL);
            }
            Marshal.Copy(data.ToCharArray(), 0, buffer, data.Length);
            bufferSize = (ulong)data.Length;
        }
    }

    /// <summary>
    /// A new consumer per call keeps one delivery's events out of another's list. Any exception
    /// from onProtectionEvent propagates out of Deliver and fails the calling test.
    /// </summary>
    private static List<(ProtectionEventType Type, ProtectionEventBase Event)> Deliver(ProtectionEventType type, string data)
    {
        var consumer = new ProtectionMonConsumer("agent");
        var received = new List<(ProtectionEventType, ProtectionEventBase)>();
        consumer.OnProtectionEvent += (t, e) => received.Add((t, e));
        consumer.onProtectionEvent(new TestProtectionEvent(type, data));
        return received;
    }

    [Fact]
    public void Api_GuardsItsCalls()
    {
        // The path doesn't exist, so each lifecycle call below returns false.
        var api = new JalvolorApi("agent", "/no/such/protectionmon.so");

        Assert.False(api.Initialize());
        Assert.False(api.Start(new SelfProtectionConfig { WorkDirectory = "/tmp" }));
        Assert.False(api.Stop());
        // A null config is an argument error: it throws rather than returning false.
        Assert.Throws<ArgumentNullException>(() => api.Start(null!));

        // After Dispose, the calls throw ObjectDisposedException instead of returning false as
        // they did while the library was unloaded.
        api.Dispose();
        Assert.Throws<ObjectDisposedException>(() => api.Initialize());
        Assert.Throws<ObjectDisposedException>(() => api.Uninitialize());
        Assert.Throws<ObjectDisposedException>(() => api.Stop());
    }

    [Fact]
    public void OnProtectionEvent_RaisesTheEventOfItsType()
    {
        // The JSON for a file system block fills FsProtectionEvent, including the nested source
        // process and its image path. Operation 2 arrives as 2u.
        var fs = Assert.Single(Deliver(ProtectionEventType.FilesystemBlock,
            "{\"targetPath\":\"C:/app/agent.exe\",\"operation\":2,\"source\":{\"processId\":77,\"image\":{\"path\":\"C:/evil.exe\"}}}"));
        Assert.Equal(ProtectionEventType.FilesystemBlock, fs.Type);
        var fsEvent = Assert.IsType<FsProtectionEvent>(fs.Event);
        Assert.Equal("C:/app/agent.exe", fsEvent.TargetPath);
        Assert.Equal(2u, fsEvent.Operation);
        Assert.Equal(77u, fsEvent.Source.ProcessId);
        Assert.Equal("C:/evil.exe", fsEvent.Source.Image.Path);

        // A process block carries two processes, the target and the caller.
        var process = Assert.Single(Deliver(ProtectionEventType.ProcessBlock, "{\"target\":{\"processId\":5},\"caller\":{\"processId\":6}}"));
        var processEvent = Assert.IsType<ProcessProtectionEvent>(process.Event);
        Assert.Equal(5u, processEvent.Target.ProcessId);
        Assert.Equal(6u, processEvent.Caller.ProcessId);

        var registry = Assert.Single(Deliver(ProtectionEventType.RegistryBlock, "{\"keyPath\":\"HKLM/Software/App\",\"valueName\":\"Run\"}"));
        var registryEvent = Assert.IsType<RegistryProtectionEvent>(registry.Event);
        Assert.Equal("HKLM/Software/App", registryEvent.KeyPath);
        Assert.Equal("Run", registryEvent.ValueName);
    }

    [Fact]
    public void OnProtectionEvent_UnknownTypeOrEmptyData_RaisesNothing()
    {
        // Type 9 names no listed member. It is dropped without raising anything, and so is empty
        // data; neither throws, or Deliver would let the exception through.
        Assert.Empty(Deliver((ProtectionEventType)9, "{\"keyPath\":\"x\"}"));
        Assert.Empty(Deliver(ProtectionEventType.FilesystemBlock, ""));
    }

    [Fact]
    public void GetName_AnswersSizeQueryThenCopiesTheName()
    {
        var consumer = new ProtectionMonConsumer("agent");
        ulong size = 0;
        // The size query writes 5, the length of "agent" in characters.
        var query = Assert.Throws<COMException>(() => consumer.getName(nint.Zero, ref size));
        Assert.Equal(JalvolorResults.E_BUFFER_TOO_SMALL, query.HResult);
        Assert.Equal(5ul, size);

        // Ten bytes hold exactly the five UTF-16 characters with no room for a terminator. The
        // call succeeds and leaves the size at 5.
        var buffer = Marshal.AllocHGlobal(10);
        try
        {
            consumer.getName(buffer, ref size);
            Assert.Equal("agent", Marshal.PtrToStringUni(buffer, 5));
            Assert.Equal(5ul, size);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void LogMessage_ReachesSubscribers_AndTheBaseCallbackAnswersFail()
    {
        var consumer = new ProtectionMonConsumer("agent");
        var messages = new List<(DebugLogSeverity, string)>();
        consumer.OnDebugLogMessage += (severity, message) => messages.Add((severity, message));

        consumer.logMessage(DebugLogSeverity.Error, "driver gone");
        Assert.Equal(new[] { (DebugLogSeverity.Error, "driver gone") }, messages);

        // A plain ProtectionMonDebugLogCallback answers logMessage with E_FAIL, whereas the
        // consumer accepts the message and passes it to its subscribers.
        var failure = Assert.Throws<COMException>(() => new ProtectionMonDebugLogCallback().logMessage(DebugLogSeverity.Info, "x"));
        Assert.Equal(JalvolorResults.E_FAIL, failure.HResult);
    }

    [Fact]
    public void Results_NameOf()
    {
        // NameOf returns a bare UNKNOWN for an unlisted code, unlike CMResults.ToString, which
        // adds the value in hex.
        Assert.Equal(unchecked((int)0x85010001), JalvolorResults.E_FAIL);
        Assert.Equal("E_FAIL", JalvolorResults.NameOf(JalvolorResults.E_FAIL));
        Assert.Equal("S_OK", JalvolorResults.NameOf(JalvolorResults.S_OK));
        Assert.Equal("E_SAME_CONFIG", JalvolorResults.NameOf(JalvolorResults.E_SAME_CONFIG));
        Assert.Equal("UNKNOWN", JalvolorResults.NameOf(unchecked((int)0x8501001A)));
    }

    [Fact]
    public void SelfProtectionConfig_SerializesUnderNativeNames()
    {
        var json = JObject.Parse(JsonConvert.SerializeObject(new SelfProtectionConfig
        {
            WorkDirectory = "C:/work",
            ProtectedProcesses = [new ProtectedProcess { Path = "C:/app/agent.exe" }],
        }));

        // activityLogVerbosity is written as blocked-only although the test never sets it. Rule
        // lists left unset are left out of the JSON entirely.
        Assert.Equal("C:/work", (string?)json["workDirectory"]);
        Assert.Equal("C:/app/agent.exe", (string?)json["protectedProcesses"]![0]!["path"]);
        Assert.Equal("blocked-only", (string?)json["activityLogVerbosity"]);
        Assert.False(json.ContainsKey("fileSystemRules"));
        Assert.False(json.ContainsKey("protectedRegistryLocations"));

        var withRules = JObject.Parse(JsonConvert.SerializeObject(new SelfProtectionConfig
        {
            WorkDirectory = "C:/work",
            RegistryRules = [new RegistryRule { KeyPath = "HKLM/Software/App", Operation = RegOperation.SetValue }],
        }));
        // RegistryRules serializes under the native name protectedRegistryLocations.
        Assert.Equal("HKLM/Software/App", (string?)withRules["protectedRegistryLocations"]![0]!["keyPath"]);
    }
}
