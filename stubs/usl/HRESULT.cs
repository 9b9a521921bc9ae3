// Stand-in for the outside usl library (usl.com.HRESULT), which can't be had here.
// Only the members that the four libraries call.
namespace usl.com;

/// <summary>
/// HRESULT bit layout: severity in bit 31, facility from bit 16, code in the low 16 bits.
/// </summary>
public static class HRESULT
{
    private const uint SeverityError = 0x80000000;

    public static uint MakeSuccess(uint facility, uint code) => (facility << 16) | (code & 0xFFFF);

    public static uint MakeError(uint facility, uint code) => SeverityError | MakeSuccess(facility, code);
}
