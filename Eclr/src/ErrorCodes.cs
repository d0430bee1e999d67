/*
 * Defines 16-bit codes in which bit 15 marks an error, bits 13 and 14 give the warning level, and
 * low bits identify a message.
 */
namespace Eclr
{
    public enum ErrorCodes: ushort
    {
        WarningLevel1Qualifier = 0x2000, // 0010.0000.0000.0000
        WarningLevel2Qualifier = 0x4000, // 0100.0000.0000.0000
        WarningLevel3Qualifier = WarningLevel1Qualifier | WarningLevel2Qualifier, // 0110.0000.0000.0000 [0x6000]
        ErrorQualifier = 0x8000, // 1000.0000.0000.0000
        UniversalMessage = 0x12 // 0000.0000.0001.0010
    }
}
