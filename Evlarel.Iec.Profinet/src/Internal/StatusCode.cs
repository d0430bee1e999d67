/*
 * Status codes a function block reports, with hexadecimal values; NoError is zero and every error
 * code falls in the 0xF0xx range.
 */
namespace Evlarel.Iec.Profinet.Internal
{
    public enum StatusCode
    {
        NoError = 0x0000,
        TooManyInstances = 0xF001,
        InitFailed = 0xF002,
        InvalidType = 0xF008,
        InvalidValue= 0xF009,
        InvalidLength = 0xF00B,
        Timeout = 0xF017,
        UnknownCmdCode = 0xF019,
        InternalError = 0xF01F
    }
}
