/*
 * Structures that model exception data: one record per exception, a fixed two-slot array of
 * records, and a container with a count. Init calls cascade from the container to the array to
 * each record, where they set string maximum lengths.
 */
using System.Runtime.InteropServices;
using System.Iec61131Lib;
using Iec61131.Engineering.Prototypes.Types;

namespace Evlarel.Iec.ExceptionInfos.Internal
{
  public struct ESM_EXCEPTION_INFO
  {
    public ESM_EXCEPTON_TYPE TYPE_ID;
    public ESM_STRING512 SUB_TYPE;
    public uint SUB_TYPE_ID;
    public IecString80 TASK_NAME;
    public ESM_STRING512 PROGRAM_NAME;
    public ESM_STRING512 INFORMATION;

    /// <summary>
    /// Only the string fields are prepared; TYPE_ID and SUB_TYPE_ID keep whatever values they
    /// already held.
    /// </summary>
    public unsafe void Init()
    {
      this.SUB_TYPE.Init();
      this.TASK_NAME = new IecString80();
      this.PROGRAM_NAME.Init();
      this.INFORMATION.Init();
    }
  }

  [StructLayout(LayoutKind.Explicit, Size = 3304)]
  public struct ARRAY_0_1_OF_ESM_EXCEPTION_INFO
  {
    [FieldOffset(0)]
    public ESM_EXCEPTION_INFO Anchor;
    public const int LB = 0;
    public const int UB = 1;

    public unsafe void Init()
    {
      // Anchor sits at offset 0 and the explicit struct size reserves room after it, so indexing
      // from its address reaches entries LB through UB inclusive, two in all.
      fixed (ESM_EXCEPTION_INFO* parrayItem = &this.Anchor)
      {
        for (int idx = LB; idx <= UB; ++idx)
        {
          parrayItem[idx].Init();
        }
      }
    }
  }

  public struct ESM_EXCEPTION_DATA
  {
    public short EXCEPTION_COUNT;
    public ARRAY_0_1_OF_ESM_EXCEPTION_INFO EXCEPTION_INFOS;

    public void Init()
    {
      this.EXCEPTION_INFOS.Init();
    }
  }

  public enum ESM_EXCEPTON_TYPE : uint
  {
    NONE = 0,
    EXCEPTION = 1,
    SIGNAL = 2,
    WATCHDOG = 3
  }

  [StructLayout(LayoutKind.Explicit, Size = 518)]
  public struct ESM_STRING512
  {
    [FieldOffset(0)]
    public IecStringEx s;

    public void Init()
    {
      this.s.maximumLength = 512;
    }
  }
}
