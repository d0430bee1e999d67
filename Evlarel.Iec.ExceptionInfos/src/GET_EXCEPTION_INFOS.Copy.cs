/*
 * Fills the report array EXCEPTION_INFO_ARRAY points to, element idx from the port names in
 * readPorts[idx], and sets EXCEPTION_COUNT. The data access proxy is looked up on first use,
 * cached in dataAccess, and looked up again when the ServiceManager no longer reports it
 * initialized. The first failed read returns at once, so earlier elements already hold new reports
 * while EXCEPTION_COUNT keeps its previous value.
 */
using System;
using System.Iec61131Lib;
using Evlarel.Plc.Gds.Services;
using Evlarel.System.Rsc.Services;

namespace Evlarel.Iec.ExceptionInfos
{
  public partial class GET_EXCEPTION_INFOS
  {
    private DataAccessServiceProxy dataAccess;

    /// <summary>
    /// Reads the six ports of each exception report the array has room for through the data access
    /// service and copies each report, raw, into its element; EXCEPTION_COUNT counts the reports
    /// that hold an exception.
    /// </summary>
    private unsafe ESM_GET_EXCEPTION_INFO_ERROR CopyExeptionInfosToAnyParameter()
    {
      try
      {
        if (this.dataAccess == null || !ServiceManager.Instance.IsServiceInitialized(this.dataAccess))
        {
          this.dataAccess = ServiceManager.Instance.GetService(typeof(IDataAccessService), typeof(DataAccessServiceProxy)) as DataAccessServiceProxy;
        }
      }
      catch (Exception)
      {
        // A lookup that throws ends as CommunicationError_ServiceNotFound below rather than
        // escaping.
        this.dataAccess = null;
      }
      if (this.dataAccess == null)
      {
        return ESM_GET_EXCEPTION_INFO_ERROR.CommunicationError_ServiceNotFound;
      }

      Internal.ESM_EXCEPTION_INFO* infos = (Internal.ESM_EXCEPTION_INFO*)this.EXCEPTION_INFO_ARRAY.pValue;
      byte count = 0;
      // Writes arrayLength elements through a raw pointer, so arrayLength must not exceed what the
      // array holds.
      for (int idx = 0; idx < this.arrayLength; ++idx)
      {
        ReadItem[] items;
        try
        {
          items = this.dataAccess.Read(readPorts[idx]);
        }
        catch (Exception)
        {
          return ESM_GET_EXCEPTION_INFO_ERROR.CommunicationError_CannotReadExceptionInfo;
        }
        // Items are taken by position, so their count must match the port names exactly.
        if (items == null || items.Length != readPorts[idx].Length || Array.Exists(items, item => item.Error != DataAccessError.None))
        {
          return ESM_GET_EXCEPTION_INFO_ERROR.CommunicationError_CannotReadExceptionInfo;
        }

        Internal.ESM_EXCEPTION_INFO info = default(Internal.ESM_EXCEPTION_INFO);
        info.Init();
        info.TYPE_ID = (Internal.ESM_EXCEPTON_TYPE)Convert.ToUInt32(items[0].Value);
        IecStringEx.Copy(items[1].Value as string, ref info.SUB_TYPE.s);
        info.SUB_TYPE_ID = Convert.ToUInt32(items[2].Value);
        IecStringEx.Copy(items[3].Value as string, ref info.TASK_NAME.s);
        IecStringEx.Copy(items[4].Value as string, ref info.PROGRAM_NAME.s);
        IecStringEx.Copy(items[5].Value as string, ref info.INFORMATION.s);
        infos[idx] = info;
        // A report whose type is NONE still fills its element but is not counted.
        if (info.TYPE_ID != Internal.ESM_EXCEPTON_TYPE.NONE)
        {
          ++count;
        }
      }

      this.EXCEPTION_COUNT = count;
      return ESM_GET_EXCEPTION_INFO_ERROR.NoError;
    }
  }
}
