/*
 * Status codes for the STATUS output; values follow declaration order, so None is zero and means
 * success.
 */
namespace Evlarel.Iec.Hardware.Internal
{
    using Iec61131.Engineering.Prototypes.Pragmas;
    using Iec61131.Engineering.Prototypes.Types;

    public enum ErrorCode
    {
        None,
	    UnknownNetworkInterface,
	    OutOfRange,
	    NotSupported,
	    InternalError,
	    InvalidInputs,
        InternalFbError
    }
}
