/*
 * Tests drive the managed wrapper around the native PM library with no native code loaded. PmApi's
 * initialization must run the path verifier only for rooted paths and must turn away every
 * lifecycle call made before it. PmConsumerImpl's callbacks must turn native events and log
 * messages into .NET events and follow the two-call buffer-size protocol. The HRESULT codes and
 * predicates are checked against fixed values.
 */
using System.Runtime.InteropServices;
using pm.api;
using pm.api.constants;
using pm.api.impl;
using pm.api.interfaces;

namespace Tests;

public class PmApiTests
{
    /// <summary>The native library's event object, as IPmEvents.onEvent receives it.</summary>
    private sealed class TestPmEvent(Guid id, string data, int? sizeQueryError = null) : IPmEvent
    {
        public void getEventId(ref Guid eventId) => eventId = id;

        /// <summary>
        /// Follows the two-call protocol: with a zero pointer or a short size it writes the needed
        /// length in UTF-16 chars, with no terminator counted, and fails with
        /// PM_E_BUFFER_TOO_SMALL. A non-null sizeQueryError makes every call fail with that code
        /// instead.
        /// </summary>
        public void getEventData(IntPtr buffer, ref ulong bufferSize)
        {
            if (sizeQueryError is int hr)
            {
                throw new COMException("size query failed", hr);
            }
            if (buffer == IntPtr.Zero || bufferSize < (ulong)data.Length)
            {
                bufferSize = (ulong)data.Length;
                throw new COMException("buffer too small", HRESULT.PM_E_BUFFER_TOO_SMALL);
            }
            Marshal.Copy(data.ToCharArray(), 0, buffer, data.Length);
            bufferSize = (ulong)data.Length;
        }
    }

    [Fact]
    public async Task InitializeAsync_VerifiesThePathBeforeLoading()
    {
        // The test assembly's own location is a rooted path to a file that exists.
        var existing = typeof(PmApiTests).Assembly.Location;
        var asked = new List<string>();
        bool Verify(string name) { asked.Add(name); return name != existing; }

        // A bare file name is refused before the verifier is ever asked.
        Assert.False(await new PmApi("consumer", "pm.dll", Verify).InitializeAsync("{}"));
        Assert.Empty(asked);

        // The verifier rejects this path, so initialization fails even though the file exists.
        Assert.False(await new PmApi("consumer", existing, Verify).InitializeAsync("{}"));
        Assert.Equal(new[] { existing }, asked);

        // The verifier accepts this rooted path, so the count reaches 2, and the load itself then
        // fails.
        Assert.False(await new PmApi("consumer", "/no/such/pm.dll", Verify).InitializeAsync("{}"));
        Assert.Equal(2, asked.Count);
    }

    [Fact]
    public async Task Calls_BeforeInitialize_Fail()
    {
        // InitializeAsync is never called, so each later call fails on state alone.
        var api = new PmApi("consumer", "/no/such/pm.dll");

        Assert.False(await api.ConfigureAsync("{}"));
        Assert.False(await api.StartAsync());
        Assert.False(await api.StopAsync());
        Assert.False(await api.UninitializeAsync());
    }

    [Fact]
    public void OnEvent_RaisesOnPmEvent()
    {
        var consumer = new PmConsumerImpl("consumer");
        var received = new List<(Guid, string)>();
        consumer.OnPmEvent += (id, data) => received.Add((id, data));

        consumer.onEvent(new TestPmEvent(EventIds.PM_LATENCY_RESULT, "{\"latency\":12}"));
        // PM_E_NO_DATA from the size query is not an error: it still raises OnPmEvent, with an
        // empty string.
        consumer.onEvent(new TestPmEvent(EventIds.PM_OS_METRICS, "", HRESULT.PM_E_NO_DATA));

        Assert.Equal(new[] { (EventIds.PM_LATENCY_RESULT, "{\"latency\":12}"), (EventIds.PM_OS_METRICS, "") }, received);
    }

    [Fact]
    public void OnEvent_Failures()
    {
        var consumer = new PmConsumerImpl("consumer");

        // Any other size-query failure reaches the caller with its HRESULT unchanged.
        var other = Assert.Throws<COMException>(() => consumer.onEvent(new TestPmEvent(EventIds.PM_OS_METRICS, "", HRESULT.PM_E_NOT_ACTIVE)));
        Assert.Equal(HRESULT.PM_E_NOT_ACTIVE, other.HResult);

        var nullEvent = Assert.Throws<COMException>(() => consumer.onEvent(null!));
        Assert.Equal(HRESULT.PM_E_INVALID_PARAM, nullEvent.HResult);
    }

    [Fact]
    public void GetName_CountsTheTerminator()
    {
        var consumer = new PmConsumerImpl("agent");
        ulong size = 0;
        // "agent" has 5 chars, and the reported size of 6 includes the null terminator.
        var query = Assert.Throws<COMException>(() => consumer.getName(IntPtr.Zero, ref size));
        Assert.Equal(HRESULT.PM_E_BUFFER_TOO_SMALL, query.HResult);
        Assert.Equal(6ul, size);

        // A zero pointer with a size that is already large enough counts as a bad argument, not as
        // a size query.
        var noBuffer = Assert.Throws<COMException>(() => consumer.getName(IntPtr.Zero, ref size));
        Assert.Equal(HRESULT.PM_E_INVALID_PARAM, noBuffer.HResult);

        var buffer = Marshal.AllocHGlobal(12);
        try
        {
            // 12 bytes hold 6 UTF-16 chars. The last slot is filled with -1 so the read below
            // proves that getName wrote the terminator itself.
            Marshal.WriteInt16(buffer, 10, -1);
            consumer.getName(buffer, ref size);
            Assert.Equal("agent", Marshal.PtrToStringUni(buffer));
            Assert.Equal(6ul, size);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public void LogMessage_ReachesOnDebugLogMessage()
    {
        var consumer = new PmConsumerImpl("consumer");
        var messages = new List<(LogSeverity, string)>();
        consumer.OnDebugLogMessage += (severity, message) => messages.Add((severity, message));

        consumer.logMessage(LogSeverity.Warning, "HID not readable");

        Assert.Equal(new[] { (LogSeverity.Warning, "HID not readable") }, messages);
    }

    [Fact]
    public void HResult_CodesAndPredicates()
    {
        // Error codes set the top bit and carry 0x34A in the facility field. PM_S_HRESULT(2)
        // builds the same layout without that bit.
        Assert.Equal(unchecked((int)0x834A0001), HRESULT.PM_E_FAIL);
        Assert.Equal(unchecked((int)0x834A0007), HRESULT.PM_E_BUFFER_TOO_SMALL);
        Assert.Equal(unchecked((int)0x834A0008), HRESULT.PM_E_NO_DATA);
        Assert.Equal(0x034A0002, HRESULT.PM_S_HRESULT(2));

        Assert.True(HRESULT.IsPmHResult(HRESULT.PM_E_NO_DATA));
        Assert.False(HRESULT.IsPmHResult(unchecked((int)0x80004005)));
        Assert.True(HRESULT.PM_HR_SUCCESS(HRESULT.PM_S_OK));
        Assert.False(HRESULT.PM_HR_SUCCESS(HRESULT.PM_E_FAIL));
        Assert.True(HRESULT.PM_HR_FAILURE(HRESULT.PM_E_FAIL));
        // A custom success code is not a failure, even though it is nonzero.
        Assert.False(HRESULT.PM_HR_FAILURE(HRESULT.PM_S_HRESULT(2)));
    }
}
