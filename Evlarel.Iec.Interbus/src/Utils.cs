/*
 * Helpers that read IEC ANY arguments and copy between their raw memory and managed arrays.
 * CheckTypeOfArray and CheckTypeOfString find an argument's element type and size, and the copy
 * routines then use that type code to pick byte or word access. A word taken from a BYTE buffer
 * uses its first byte as the high half, and bytes taken from a WORD buffer swap each word's two
 * memory bytes. The pointer copies write as many elements as the source or length asks for, so
 * callers must size the ANY target first.
 */
using System;
using System.Iec61131Lib;
using Eclr;
using TypeCode = Eclr.TypeCode;

namespace Evlarel.Iec.Interbus
{
  internal class Utils
  {
    /// <summary>
    /// length is set to the element count of the array.
    /// </summary>
    public static bool CheckTypeOfArray(Any var, ref TypeCode typeCode, ref int length)
    {
      UInt16 anyTypeCode = Eclr.TypeInfo.GetType(var.pRuntimeTypeHandle);

      // Only a value-type IEC array passes; otherwise typeCode and length are left unchanged.
      bool correctType = Eclr.Pcos.TypeInfo.IsIecArray(var.pRuntimeTypeHandle) && (anyTypeCode == (ushort)TypeCode.ValueType);

      UIntPtr elementTypeHandle = UIntPtr.Zero;

      if (correctType)
      {
        int elementCount = -1;
        int upperBound = -1;

        // Of the array properties only the element type and the element count are kept.
        Eclr.Pcos.TypeInfo.GetIecArrayProperty(var.pRuntimeTypeHandle, ref elementTypeHandle, ref elementCount, ref upperBound);

        UInt16 elementTypeCode = Eclr.TypeInfo.GetType(elementTypeHandle);
        typeCode = (TypeCode)elementTypeCode;

        length = elementCount;
      }

      return correctType;
    }

    /// <summary>
    /// For a WORD target, bytes are packed in pairs with the first byte high; any other type code
    /// writes nothing.
    /// </summary>
    public static void CopyByteArrayToAny(Any dst, byte[] src, TypeCode bufferType)
    {
      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {
          byte* buff = (byte*)dst.pValue;

          for (short i = 0; i < src.Length; ++i)
          {
            buff[i] = src[i];
          }
        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          ushort* buff = (ushort*)dst.pValue;

          for (short i = 0; 2 * i < src.Length; ++i)
          {
            // An odd last byte goes into the high half with a zero low half, so {0x12, 0x34, 0x56}
            // becomes 0x1234, 0x5600.
            if (2 * i + 1 >= src.Length)
            {
              buff[i] = (ushort)((0) | (src[2 * i] << 8));
            }
            else
            {
              buff[i] = (ushort)((src[2 * i] << 8) | (src[2 * i + 1]));
            }
          }
        }
      }
    }

    /// <summary>
    /// Always returns a new array of length bytes, zero-filled when the type code is neither BYTE
    /// nor WORD.
    /// </summary>
    public static void CopyAnyToByteArray(Any src, ref byte[] dst, int length, TypeCode bufferType)
    {
      byte[] buff = new byte[length];

      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {
          byte* tempBuff = (byte*)src.pValue;

          for (short i = 0; i < length; ++i)
          {
            buff[i] = tempBuff[i];
          }
        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          byte* tempBuff = (byte*)src.pValue;

          for (short i = 0; 2 * i < length; ++i)
          {
            // With an odd length the last output byte is the second memory byte of the last word;
            // its first byte is not used.
            buff[2 * i] = tempBuff[2 * i + 1];
            if (2 * i + 1 < length)
            {
              buff[2 * i + 1] = tempBuff[2 * i];
            }
          }
        }
      }

      dst = buff;
    }

    public static bool CheckTypeOfString(Any str, ref int strLength)
    {
      bool retVal = false;

      if (Eclr.Pcos.TypeInfo.IsIecString(str.pRuntimeTypeHandle))
      {
        unsafe
        {
          IecStringEx* iecString = (IecStringEx*)str.pValue;

          // Returns the declared capacity, not the current length.
          strLength = iecString->maximumLength;

          retVal = true;
        }
      }

      return retVal;
    }

    private static bool CheckIfIsDigit(byte asciiSign, ref byte digit)
    {
      bool isDigit = false;

      // Byte arithmetic wraps, so any byte below '0' becomes large and fails the test; for example
      // '/' (47) gives 255.
      digit = (byte)(asciiSign - 48);

      if ((digit >= 0) && (digit <= 9))
      {
        isDigit = true;
      }

      return isDigit;
    }

    /// <summary>
    /// Accepts a "CR" or "cr" prefix (either letter in either case), then reads decimal digits
    /// until the first non-digit, e.g. "CR12" gives 12.
    /// </summary>
    public static bool GetCrFromString(Any str, ref byte communicationsReference)
    {
      bool retVal = false;

      unsafe
      {
        IecStringEx* iecString = (IecStringEx*)str.pValue;
        byte* buff = iecString->GetIecString();

        communicationsReference = 0;

        if ((buff[0] == (byte)'C') || (buff[0] == (byte)'c'))
        {
          if ((buff[1] == (byte)'R') || (buff[1] == (byte)'r'))
          {
            for (int i = 0; i < iecString->currentLength - 2; ++i)
            {
              byte digit = 0;

              if (!CheckIfIsDigit(buff[2 + i], ref digit))
              {
                break;
              }

              // The value is kept in a byte and wraps at 256, so "CR300" gives 30 * 10 = 300,
              // stored as 44.
              communicationsReference = (byte)(communicationsReference * 10 + digit);

              // True only once at least one digit is read; "CR" alone or "CRx" returns false with
              // the reference at 0.
              retVal = true;
            }
          }
        }
      }

      return retVal;
    }

    /// <summary>
    /// For a BYTE target each word becomes two bytes, high byte first, so the target needs twice
    /// src.Length bytes; other type codes write nothing.
    /// </summary>
    public static void CopyWordArrayToAny(Any dst, ushort[] src, TypeCode bufferType)
    {
      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {
          byte* buff = (byte*)dst.pValue;

          for (short i = 0; i < src.Length; ++i)
          {
            buff[2 * i] = (byte)((src[i] >> 8) & 0xff);
            buff[2 * i + 1] = (byte)(src[i] & 0xff);
          }
        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          ushort* buff = (ushort*)dst.pValue;

          for (short i = 0; i < src.Length; ++i)
          {
            buff[i] = src[i];
          }
        }
      }
    }

    /// <summary>
    /// Copies a UInt16[] array to an 32 bit Any variable (byte order is - dst: big endian; src: little endian).
    /// </summary>
    /// <param name="dst">An Any variable, which represents a 32 bit variable.</param>
    /// <param name="src">An unsigned word array, which consists of two elements.</param>
    /// <param name="bufferType">The buffer type, which is used to extract the elements from the Any variable and to set the word array</param>
    public static void CopyDWordToAny(Any dst, ushort[] src, TypeCode bufferType)
    {
      unsafe
      {
        UInt32* buff = (UInt32*)dst.pValue;

        // Only a UInt32 target is written, with src[1] as the high half: {0x0001, 0x0002} becomes
        // 0x00020001.
        if (bufferType == TypeCode.UInt32)
        {
          *buff = (((UInt32)src[1] << 16) | (src[0]));
        }
      }
    }

    /// <summary>
    /// For a BYTE source, 2 * length bytes are read and paired high byte first, e.g. 0x12, 0x34
    /// gives 0x1234; other type codes give zeros.
    /// </summary>
    public static void CopyAnyToWordArray(Any src, ref ushort[] dst, int length, TypeCode bufferType)
    {
      ushort[] buff = new ushort[length];

      if (bufferType == TypeCode.Byte)
      {
        unsafe
        {
          byte* tempBuff = (byte*)src.pValue;

          for (short i = 0; i < length; ++i)
          {
            ushort temp = (ushort)(tempBuff[2 * i] << 8);
            temp = (ushort)(temp | tempBuff[2 * i + 1]);
            buff[i] = temp;
          }
        }
      }
      else if (bufferType == TypeCode.UInt16)
      {
        unsafe
        {
          ushort* tempBuff = (ushort*)src.pValue;

          for (short i = 0; i < length; ++i)
          {
            buff[i] = tempBuff[i];
          }
        }
      }

      dst = buff;

    }

    public static int GetDataLen(Any buffer, TypeCode bufferType)
    {
      int dataLen = 0;

      // Replaced by the two-word array that CopyAnyToWordArray allocates.
      ushort[] header = null;
      // Total length is the word-1 count plus 2, e.g. word 1 = 10 gives 12; word 1 is read as the
      // copy routines pack it (a BYTE buffer high byte first).
      CopyAnyToWordArray(buffer, ref header, 2, bufferType);
      dataLen = header[1] + 2;

      return dataLen;
    }
  }
}
