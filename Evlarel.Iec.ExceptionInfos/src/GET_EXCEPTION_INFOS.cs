/*
 * Function block that checks that its ANY in-out argument is an array of exception-info structures
 * and, if the check passes, fills it in. Each execution validates the argument first and runs the
 * copy step only when validation succeeds. ERROR then mirrors ERROR_ID. A static table of variable
 * paths, with one six-entry row per possible slot, is built once when the type is initialized.
 */
using System;
using Eclr;
using Eclr.Pcos;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using System.Iec61131Lib;

namespace Evlarel.Iec.ExceptionInfos
{
  [FunctionBlock()]
  public partial class GET_EXCEPTION_INFOS
  {
    [InOut(), DataType("ANY")]
    public Any EXCEPTION_INFO_ARRAY;

    [Output()]
    public byte EXCEPTION_COUNT;

    [Output()]
    public bool ERROR;

    [Output()]
    public ESM_GET_EXCEPTION_INFO_ERROR ERROR_ID;

    /// <summary>
    /// Caps both the accepted array length and the number of rows in readPorts. Because it is
    /// declared above readPorts, it already holds 16 when InitReadPorts runs as a static
    /// initializer.
    /// </summary>
    private static int arrayLengthMax = 16;

    /// <summary>
    /// Element count of the last argument that passed validation; left unchanged when validation
    /// fails.
    /// </summary>
    private int arrayLength = 0;

    private static string[][] readPorts = InitReadPorts();

    [Construction()]
    public GET_EXCEPTION_INFOS()
    {
    }

    [Initialization()]
    public void __Init()
    {
    }

    [Execution()]
    public void __Process()
    {
      this.ERROR_ID = this.IsValidExceptionInfosParameter();

      if (this.ERROR_ID == ESM_GET_EXCEPTION_INFO_ERROR.NoError)
      {
        this.ERROR_ID = this.CopyExeptionInfosToAnyParameter();
      }

      // ERROR is true whenever ERROR_ID is anything but NoError, whichever step set it.
      this.ERROR = this.ERROR_ID != ESM_GET_EXCEPTION_INFO_ERROR.NoError;
    }

    private unsafe ESM_GET_EXCEPTION_INFO_ERROR IsValidExceptionInfosParameter()
    {
      // Starts as the failure code so that every unmet check below falls through to
      // InvalidArgument_ExceptionInfoArray.
      ESM_GET_EXCEPTION_INFO_ERROR error = ESM_GET_EXCEPTION_INFO_ERROR.InvalidArgument_ExceptionInfoArray;
      ushort kind = Eclr.TypeInfo.GetType(this.EXCEPTION_INFO_ARRAY.pRuntimeTypeHandle);

      UIntPtr arrayElementRuntimeTypeHandle = default(UIntPtr);
      int elementCount = 0, arrayBound = 0;

      // ValueType is the runtime's type kind of a structure
      if (Eclr.Pcos.TypeInfo.IsIecArray(this.EXCEPTION_INFO_ARRAY.pRuntimeTypeHandle) &&
          kind == (ushort)Eclr.TypeCode.ValueType)
      {
        Eclr.Pcos.TypeInfo.GetIecArrayProperty(this.EXCEPTION_INFO_ARRAY.pRuntimeTypeHandle,
                                               ref arrayElementRuntimeTypeHandle,
                                               ref elementCount, ref arrayBound);

        // Accepts 1 to 16 elements whose size equals ESM_EXCEPTION_INFO. For example, a 20-element
        // array or an array of a smaller structure is rejected.
        if (elementCount <= arrayLengthMax && elementCount > 0 &&
            Eclr.TypeInfo.GetSize(arrayElementRuntimeTypeHandle) == sizeof(Internal.ESM_EXCEPTION_INFO))
        {
          error = ESM_GET_EXCEPTION_INFO_ERROR.NoError;
          this.arrayLength = elementCount;
        }
      }

      return error;
    }

    private static string[][] InitReadPorts()
    {
      // Row idx holds the paths of the six fields of EXCEPTION_INFOS[idx], in the field order of
      // ESM_EXCEPTION_INFO.
      string[][] readPorts = new string[arrayLengthMax][];

      for (int idx = 0; idx < arrayLengthMax; ++idx)
      {
        readPorts[idx] = new string[]
        { 
          string.Format("Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[{0}].TYPE_ID", idx),
          string.Format("Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[{0}].SUB_TYPE", idx),
          string.Format("Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[{0}].SUB_TYPE_ID", idx),
          string.Format("Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[{0}].TASK_NAME", idx),
          string.Format("Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[{0}].PROGRAM_NAME", idx),
          string.Format("Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[{0}].INFORMATION", idx)
        }; 
      }

      return readPorts;
    }
  }
}
