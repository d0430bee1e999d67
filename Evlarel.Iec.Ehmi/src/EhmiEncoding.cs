/*
 * Both conversions return their argument unchanged, so strings pass through as given, with no
 * re-encoding in either direction.
 */
using System.Iec61131Lib;

namespace Evlarel.Iec.Ehmi
{
    class EhmiEncoding
    {
#pragma warning disable 1591
        public static string Utf16to8(string utf16String)
        {
            return utf16String;
        }

        public static string Utf8to16(string utf8String)
        {
            return utf8String;
        }
#pragma warning restore 1591
    }
}
