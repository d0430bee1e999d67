/*
 * Helpers for the Axioline function blocks: a bounded counter for PDI instance IDs, a check that
 * an ANY argument is an IEC array, and copy routines between ANY buffers and byte or word arrays.
 * The copy routines work through raw pointers from Any.pValue. The routines between BYTE buffers
 * and words put the first byte of each pair in the high half of the word.
 */
using System;
using System.Iec61131Lib;

using Eclr;
using Eclr.Pcos;

using TypeCode = Eclr.TypeCode;

namespace Evlarel.Iec.Axioline
{
  internal class Utils
  {
    /// <summary>
    /// Number of IDs currently held; it is static, so every PDI_READ and PDI_WRITE instance shares
    /// it.
    /// </summary>
    static short pdiFbCounter = 0;

    public static short GetPdiFbId()
    {
      short result = 0;

      // The incremented counter is the ID, so IDs run from 1 to 32; once 32 are held, the result
      // is 0.
      if (pdiFbCounter < 32)
      {
        pdiFbCounter += 1;
        result = pdiFbCounter;
      }

      return result;
    }

    public static void ReleasePdiFbId(ref short fbId)
    {
      // An ID of 0 was never counted, so releasing it changes nothing; zeroing the field keeps it
      // from being released twice.
      if (fbId > 0)
      {
        pdiFbCounter -= 1;
        fbId = 0;
      }
    }

    public static bool CheckTypeOfArray(Any var, ref TypeCode typeCode, ref int length)
    {
      UInt16 rootType = Eclr.TypeInfo.GetType(var.pRuntimeTypeHandle);

      // Only an IEC array whose root type code is ValueType is accepted.
      bool result = Eclr.Pcos.TypeInfo.IsIecArray(var.pRuntimeTypeHandle) && (rootType == (UInt16)TypeCode.ValueType);
      UIntPtr compType = UIntPtr.Zero;
      if (result)
      {
        Int32 maxLength = -1, currentLength = -1;
        Eclr.Pcos.TypeInfo.GetIecArrayProperty(var.pRuntimeTypeHandle, ref compType, ref maxLength, ref currentLength);

        UInt16 type = Eclr.TypeInfo.GetType(compType);
        typeCode = (TypeCode)type;
        // Reports the declared maximum length; the current length is read but not used.
        length = maxLength;
      }
      return result;
    }

    public static void CopyByteArrayToAny(Any dst, byte[] src, TypeCode bufferType)
    {
      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {
          byte* destPtr = (byte*)dst.pValue;
          for (short i = 0; i < src.Length; i++)
          {
            destPtr[i] = src[i];
          }
        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          UInt16* destPtr = (UInt16*)dst.pValue;
          // Example: bytes 0x12, 0x34, 0x56 become the words 0x1234 and 0x5600; an odd last byte
          // fills the high half.
          for (short i = 0; (i * 2) < src.Length; i++)
          {
            if ((i * 2 + 1) >= src.Length)
            {
              destPtr[i] = (UInt16)(0 | (src[i * 2] << 8));
            }
            else
            {
              destPtr[i] = (UInt16)((src[i * 2] << 8) | src[i * 2 + 1]);
            }
          }
        }
      }
    }

    public static void CopyAnyToByteArray(Any src, out byte[] dst, int length, TypeCode bufferType)
    {
      byte[] result = new byte[length];

      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {

          byte* srcPtr = (byte*)src.pValue;
          for (short i = 0; i < length; i++)
          {
            result[i] = srcPtr[i];
          }

        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          byte* srcPtr = (byte*)src.pValue;
          // Swaps the two bytes of each word in memory order; with length 3 the output is src[1],
          // src[0], src[3].
          for (short i = 0; (i * 2) < length; i++)
          {
            result[i * 2] = srcPtr[i * 2 + 1];
            if ((i * 2 + 1) < length)
            {
              result[i * 2 + 1] = srcPtr[i * 2];
            }
          }
        }
      }
      dst = result;
    }

    public static void CopyWordArrayToAny(Any dst, UInt16[] src, TypeCode bufferType)
    {
      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {
          byte* destPtr = (byte*)dst.pValue;
          for (short i = 0; i < src.Length; i++)
          {
            // Each word becomes two bytes, high byte first: 0x1234 gives 0x12, 0x34, so 2 ×
            // src.Length bytes are written.
            destPtr[2 * i] = (byte)((src[i] >> 8) & 0xff);
            destPtr[2 * i + 1] = (byte)((src[i]) & 0xff);
          }
        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          UInt16* destPtr = (UInt16*)dst.pValue;
          for (short i = 0; (i < src.Length); i++)
          {
            destPtr[i] = src[i];
          }
        }
      }
    }

    public static void CopyAnyToWordArray(Any src, out UInt16[] dst, int length, TypeCode bufferType)
    {
      UInt16[] result = new ushort[length];

      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {
          byte* srcPtr = (byte*)src.pValue;
          // length counts words, so 2 × length bytes are read, and the bytes 0x12, 0x34 give
          // 0x1234.
          for (short i = 0; i < length; i++)
          {
            UInt16 val = (UInt16)(srcPtr[2 * i] << 8);
            val = (UInt16)(val | srcPtr[2 * i + 1]);
            result[i] = val;
          }

        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          UInt16* srcPtr = (UInt16*)src.pValue;
          for (short i = 0; i < length; i++)
          {
            result[i] = srcPtr[i];
          }
        }
      }
      dst = result;
    }

    /// <summary>
    /// Returns the total word count including the header, e.g. a second word of 3 gives 5.
    /// </summary>
    public static int GetDataLen(Any buffer, TypeCode bufferType)
    {
      UInt16[] header;
      // The length word is the second word, read as the copy routines pack it (a BYTE buffer
      // high byte first); the 2 adds the header words to it.
      CopyAnyToWordArray(buffer, out header, 2, bufferType);
      return header[1] + 2;
    }
  }
}
