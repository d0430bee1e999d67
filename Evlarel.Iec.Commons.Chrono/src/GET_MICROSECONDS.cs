/*
 * Returns the 64-bit tick count from Eclr.Environment.GetMicroTickCount64 as an IEC 61131
 * function, but only while EXECUTE is true.
 */
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;

namespace Evlarel.Iec.Commons.Chrono {

    [Function, NotOverridable]
    public static class GET_MICROSECONDS {

        [Execution]
        public static ulong __Process([Input] bool EXECUTE) {
            // When EXECUTE is false, the function returns 0 without reading the counter.
            if (!EXECUTE)
                return 0;

            return Eclr.Environment.GetMicroTickCount64();
        }
    }
}
