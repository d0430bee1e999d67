/*
 * Error codes that GET_EXCEPTION_INFOS reports in ERROR_ID; zero means the call succeeded.
 */
using Iec61131.Engineering.Prototypes.Types;

namespace Evlarel.Iec.ExceptionInfos
{
  [Enumeration()]
  public enum ESM_GET_EXCEPTION_INFO_ERROR : ushort
  {
    NoError = 0,
    InvalidArgument_ExceptionInfoArray = 1,
    CommunicationError_ServiceNotFound = 2,
    CommunicationError_CannotReadExceptionInfo = 3,
  }
}
