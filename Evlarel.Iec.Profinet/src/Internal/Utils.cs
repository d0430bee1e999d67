/*
 * Helpers for PROFINET function blocks that move data between IEC ANY arguments and managed stack
 * types such as ProfinetAddress, AlarmInfo and ArDifference. An ANY is handled as a raw data
 * pointer plus a runtime type handle. The Check methods read that handle's field count, field type
 * codes and array properties to confirm the IEC layout is the one the copy methods expect, and
 * report array lengths through ref parameters. The Copy and Clear methods then find each field by
 * index and metadata offset and read or write it through pointer casts without checking the type
 * again, so a caller must run the matching check first. Module difference blocks are copied a
 * piece at a time, with ModuleDiffBlockParameter holding the cursor and the sizes between calls. A
 * static counter limits record function block ids to 100.
 */
using System;
using System.Iec61131Lib;
using Evlarel.Io.ProfinetStack.Controller.Services;
using Eclr;
using Eclr.Pcos;
using FieldInfo = Eclr.FieldInfo;
using TypeInfo = Eclr.TypeInfo;
using TypeCode = Eclr.TypeCode;

namespace Evlarel.Iec.Profinet.Internal
{
    internal partial class Utils
    {
        /// <summary>
        /// Shared by every caller of GetRecordFbId and ReleaseRecordFbId; holds the number of ids
        /// handed out and stays in the range 0 to 100.
        /// </summary>
        private static short recordFbCounter = 0;

        /// <summary>
        /// Returns the incremented counter as the new id, so ids run 1 to 100; once 100 are out it
        /// returns 0, which callers must treat as "no id". Example: with the counter at 99 the call
        /// returns 100, and the next call returns 0 and leaves the counter unchanged.
        /// </summary>
        public static short GetRecordFbId()
        {
            short fbId = 0;
            if (recordFbCounter < 100)
            {
                recordFbCounter += 1;
                fbId = recordFbCounter;
            }

            return fbId;
        }

        /// <summary>
        /// Only a positive id lowers the shared count. Setting the caller's variable to 0 makes a
        /// second release of the same variable do nothing, and releasing an id of 0 from a failed
        /// GetRecordFbId leaves the count alone.
        /// </summary>
        public static void ReleaseRecordFbId(ref short fbId)
        {
            if (fbId > 0)
            {
                recordFbCounter -= 1;
                fbId = 0;
            }
        }

        /// <summary>
        /// Copies src byte by byte into the ANY's memory. When the destination is an IEC array the
        /// count is capped at the array length. When it is not an array all of src is written, so
        /// the caller must make sure the destination is large enough.
        /// </summary>
        public static unsafe void CopyByteArrayToAny(Any dst, byte[] src)
        {
            var dstPtr = (byte*) dst.pValue;
            var count = src.Length;
            if (Eclr.Pcos.TypeInfo.IsIecArray(dst.pRuntimeTypeHandle))
            {
                nuint arrType = 0;
                var arrLen = 0;
                var ubound = 0;
                Eclr.Pcos.TypeInfo.GetIecArrayProperty(dst.pRuntimeTypeHandle, ref arrType, ref arrLen, ref ubound);
                // Negative array lengths count as 0. Example: 300 source bytes into a 256-element
                // array copy 256 bytes and leave the rest of src unused; into a 512-element array
                // they copy 300 bytes and leave the tail of the array unchanged.
                count = Math.Min(count, Math.Max(arrLen, 0));
            }

            for (short i = 0; i < count; i++)
            {
                dstPtr[i] = src[i];
            }
        }

        /// <summary>
        /// Reads len bytes from the ANY's memory into a new array and replaces the caller's
        /// reference with it. Nothing here checks the ANY's real size, so len must come from a
        /// check such as CheckRecordType.
        /// </summary>
        public static unsafe void CopyAnyToByteArray(Any src, ref byte[] dst, int len)
        {
            var srcPtr = (byte*) src.pValue;
            var bytes = new byte[len];
            for (short i = 0; i < len; i++)
            {
                bytes[i] = srcPtr[i];
            }

            dst = bytes;
        }
        
        /// <summary>
        /// Returns true only for a value-type IEC array whose element type is BYTE, and then sets
        /// bufferLength to the array's length. In every other case bufferLength keeps whatever the
        /// caller passed in.
        /// </summary>
        public static bool CheckRecordType(Any record, ref int bufferLength)
        {
            var check = false;
            var rtfth = record.pRuntimeTypeHandle;
            var rtfthType = TypeInfo.GetType(rtfth);
            var isIecArray = Eclr.Pcos.TypeInfo.IsIecArray(rtfth);

            nuint arrType = 0;
            if (rtfthType == (ushort) TypeCode.ValueType)
            {
                if (isIecArray)
                {
                    // Starts at -1, so only the array property query supplies the length that is
                    // stored in bufferLength.
                    var arrLen = -1;
                    var ubound = -1;
                    Eclr.Pcos.TypeInfo.GetIecArrayProperty(rtfth, ref arrType, ref arrLen, ref ubound);
                    if (TypeInfo.GetType(arrType) == (ushort) TypeCode.Byte)
                    {
                        bufferLength = arrLen;
                        check = true;
                    }
                }
            }

            return check;
        }
        
        /// <summary>
        /// Returns true only when the value is an IEC string whose declared maximum length is 255.
        /// Any other string length, array or type gives false, so CopyStationName may only be
        /// called after this returns true.
        /// </summary>
        public static unsafe bool CheckStationNameType(Any stationName)
        {
            var check = false;
            var rtfthType = TypeInfo.GetType(stationName.pRuntimeTypeHandle);
            nuint arrType = 0;
            if (TypeInfo.GetType(stationName.pRuntimeTypeHandle) == (ushort) TypeCode.ValueType)
            {
                if (Eclr.Pcos.TypeInfo.IsIecString(stationName.pRuntimeTypeHandle))
                {
                    // The ANY's data is read as an IecStringEx header to get the declared
                    // capacity, not the current length of the text.
                    var ptr = (IecStringEx*) stationName.pValue;
                    if (ptr->maximumLength == 255)
                    {
                        check = true;
                    }
                }
                else if (Eclr.Pcos.TypeInfo.IsIecArray(stationName.pRuntimeTypeHandle))
                {
                    var arrLen = -1;
                    var ubound = -1;
                    Eclr.Pcos.TypeInfo.GetIecArrayProperty(stationName.pRuntimeTypeHandle, ref arrType, ref arrLen, ref ubound);
                    if (arrLen == 255)
                    {
                        check = false;
                    }
                }
            }

            return check;
        }

        /// <summary>
        /// Builds a managed string from the IEC string's character pointer; the string(sbyte*)
        /// constructor reads up to the first zero byte. The pointer cast assumes the value passed
        /// CheckStationNameType.
        /// </summary>
        public static unsafe void CopyStationName(Any stationName, ref string str)
        {
            var ptr = (IecStringEx*) stationName.pValue;
            var name = new string((sbyte*) ptr->GetIecString());
            str = String.Copy(name);
        }

        /// <summary>
        /// Checks the address in two steps. CheckAddrStruct checks the outer six-field layout, then
        /// CheckDStruct checks the nested struct in field 2. The outer value must be a value type.
        /// </summary>
        public static unsafe bool CheckAddrType(Any address)
        {
            var check = false;
            if (TypeInfo.GetType(address.pRuntimeTypeHandle) == (ushort) TypeCode.ValueType &&
                CheckAddrStruct(address.pRuntimeTypeHandle))
            {
                // The offset of field 2 inside the outer value is passed on so CheckDStruct can
                // reach the nested string in the live data at pValue and read its capacity.
                var index = TypeInfo.GetFieldInfo(address.pRuntimeTypeHandle, 2);
                var rtfth = FieldInfo.GetTypeInfo(index);
                var offset = FieldInfo.GetOffset(index);

                if (CheckDStruct(rtfth, address.pValue, offset))
                {
                    check = true;
                }
            }

            return check;
        }

        /// <summary>
        /// Requires exactly 6 fields in this order: BYTE, BYTE, a value-type struct, UDINT-sized
        /// UInt32, UInt16, UInt16. This is the order the Profinet address copy methods use for
        /// system, version, address, api, slot and subslot. The loop stops at the first mismatch;
        /// any other field count is rejected at once.
        /// </summary>
        private static bool CheckAddrStruct(nuint rthndl)
        {
            var valid = true;
            var nFields = TypeInfo.GetFieldAmount(rthndl);
            if (nFields == 6)
            {
                for (var i = 0; i < nFields; i++)
                {
                    var index = TypeInfo.GetFieldInfo(rthndl, i);
                    var rtfth = FieldInfo.GetTypeInfo(index);

                    switch (i)
                    {
                        case 0:
                        case 1:
                            if (TypeInfo.GetType(rtfth) != (ushort) TypeCode.Byte)
                            {
                                valid = false;
                            }

                            break;
                        case 2:
                            if (TypeInfo.GetType(rtfth) != (ushort) TypeCode.ValueType)
                            {
                                valid = false;
                            }

                            break;
                        case 3:
                            if (TypeInfo.GetType(rtfth) != (ushort) TypeCode.UInt32)
                            {
                                valid = false;
                            }

                            break;
                        case 4:
                        case 5:
                            if (TypeInfo.GetType(rtfth) != (ushort) TypeCode.UInt16)
                            {
                                valid = false;
                            }

                            break;
                    }

                    if (!valid)
                    {
                        break;
                    }
                }
            }
            else
            {
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Checks the nested address struct. It needs exactly 4 fields: an IEC string with a
        /// maximum length of 255 (the station name) and three UInt16 fields, which the copy methods
        /// use as instance, device and vendor. Unlike the other checks it reads live data, because
        /// the string capacity sits in the value itself.
        /// </summary>
        private static unsafe bool CheckDStruct(nuint rthndl, void* pData, int stringOffset)
        {
            var valid = true;
            var nFields = TypeInfo.GetFieldAmount(rthndl);
            if (nFields == 4)
            {
                for (var i = 0; i < nFields; i++)
                {
                    var index = TypeInfo.GetFieldInfo(rthndl, i);
                    var rtfth = FieldInfo.GetTypeInfo(index);
                    switch (i)
                    {
                        case 0:
                            if (Eclr.Pcos.TypeInfo.IsIecString(rtfth))
                            {
                                // The string is read at the nested struct's own offset. This
                                // relies on field 0 lying at the very start of the nested struct,
                                // because its own field offset is not added.
                                var pAllData = (byte*) pData;
                                var pStationNameStr =
                                    (IecStringEx*) (pAllData + stringOffset);
                                if (pStationNameStr->maximumLength != 255)
                                {
                                    valid = false;
                                }
                            }
                            else
                            {
                                valid = false;
                            }

                            break;
                        case 1:
                        case 2:
                        case 3:
                            if (TypeInfo.GetType(rtfth) != (ushort) TypeCode.UInt16)
                            {
                                valid = false;
                            }

                            break;
                    }

                    if (!valid)
                    {
                        break;
                    }
                }
            }
            else
            {
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Fills a destination that passed CheckAddrType. Each field's offset comes from the
        /// destination's metadata, not from a fixed layout. The first two bytes always get the
        /// fixed values 2 and 1 whatever the address holds. API, slot and subslot are written as
        /// 32-, 16- and 16-bit values straight into the field memory.
        /// </summary>
        public static unsafe void CopyProfinetAddressToAny(ProfinetAddress address, Any dst)
        {
            var pData = (byte*) dst.pValue;
            for (var i = 0; i < 6; i++)
            {
                var index = TypeInfo.GetFieldInfo(dst.pRuntimeTypeHandle, i);
                var offset = FieldInfo.GetOffset(index);
                switch (i)
                {
                    case 0: // system
                        pData[offset] = 2;
                        break;
                    case 1: // version
                        pData[offset] = 0x01;
                        break;
                    case 2: // address
                        // The nested struct's type handle and its offset in the outer value are
                        // passed down so its fields are placed relative to the start of the outer
                        // data.
                        var structRthndl = FieldInfo.GetTypeInfo(index);
                        CopyProfinetAddressToDStruct(pData, offset, structRthndl,
                            address);           
                        break;
                    case 3: // api
                        var pApi = (uint*) (pData + offset);
                        *pApi = address.Api;
                        break;
                    case 4: // slot
                        var pSlot = (ushort*) (pData + offset);
                        *pSlot = address.Slot;
                        break;
                    case 5: // subslot
                        var pSubslot = (ushort*) (pData + offset);
                        *pSubslot = address.Subslot;
                        break;
                }
            }
        }

        /// <summary>
        /// Reverse of CopyProfinetAddressToAny. The first two bytes go out through the system and
        /// version refs rather than into address, and the nested struct fills the station name,
        /// instance, device and vendor. The source must have passed CheckAddrType.
        /// </summary>
        public static unsafe void CopyAnyToProfinetAddress(Any src, ref ProfinetAddress address, ref byte system, ref byte version)
        {
            var pData = (byte*) src.pValue;
            for (var i = 0; i < 6; i++)
            {
                var index = TypeInfo.GetFieldInfo(src.pRuntimeTypeHandle, i);
                var offset = FieldInfo.GetOffset(index);
                switch (i)
                {
                    case 0: // system
                        var pSystem = pData + offset;
                        system = *pSystem;
                        break;
                    case 1: // version
                        var pVersion = pData + offset;
                        version = *pVersion;
                        break;
                    case 2: // address
                        var structRthndl = FieldInfo.GetTypeInfo(index);
                        CopyDStructToProfinetAddress(pData, offset, structRthndl, ref address);  
                        break;
                    case 3: // api
                        var pApi = (uint*) (pData + offset);
                        address.Api = *pApi;
                        break;
                    case 4: // slot
                        var pSlot = (ushort*) (pData + offset);
                        address.Slot = *pSlot;
                        break;
                    case 5: // subslot
                        var pSubslot = (ushort*) (pData + offset);
                        address.Subslot = *pSubslot;
                        break;
                }
            }
        }

        /// <summary>
        /// Each field's address is its offset inside the nested struct plus structOffset, so all
        /// pointers are taken from the start of the outer data. Example: with the nested struct at
        /// outer offset 4 and instance at nested offset 256, instance is read from pData + 260.
        /// </summary>
        private static unsafe void CopyDStructToProfinetAddress(byte* pData, int structOffset, nuint rthndl, ref ProfinetAddress address)
        {
            for (var i = 0; i < 4; i++)
            {
                var index = TypeInfo.GetFieldInfo(rthndl, i);
                var offset = FieldInfo.GetOffset(index) + structOffset;
                switch (i)
                {
                    case 0:
                        var pIecString = (IecStringEx*) (pData + offset);
                        // The station name ends at the first zero byte in the IEC string buffer.
                        var stationName = new string((sbyte*) pIecString->GetIecString());
                        address.StationName = String.Copy(stationName);
                        break;
                    case 1:
                        var pIns = (ushort*) (pData + offset);
                        address.Instance = *pIns;
                        break;
                    case 2:
                        var pDev = (ushort*) (pData + offset);
                        address.Device = *pDev;
                        break;
                    case 3:
                        var pVen = (ushort*) (pData + offset);
                        address.Vendor = *pVen;
                        break;
                }
            }
        }

        /// <summary>
        /// Mirror of CopyDStructToProfinetAddress, with offsets worked out the same way.
        /// IecStringEx.Copy writes the station name into the IEC string in place, whose capacity of
        /// 255 was confirmed by CheckDStruct.
        /// </summary>
        private static unsafe void CopyProfinetAddressToDStruct(byte* pData, int structOffset, nuint rthndl, ProfinetAddress address)
        {
            for (var i = 0; i < 4; i++)
            {
                var index = TypeInfo.GetFieldInfo(rthndl, i);
                var offset = FieldInfo.GetOffset(index) + structOffset;
                switch (i)
                {
                    case 0:
                        IecStringEx.Copy(address.StationName, ref *(IecStringEx*) (pData + offset));
                        break;
                    case 1:
                        *(ushort*) (pData + offset) = address.Instance;
                        break;
                    case 2:
                        *(ushort*) (pData + offset) = address.Device;
                        break;
                    case 3:
                        *(ushort*) (pData + offset) = address.Vendor;
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true only for a value type whose fields match CheckAInfoStruct. alarmInfoLength
        /// is set only once that check reaches the trailing byte array and finds BYTE elements.
        /// </summary>
        public static bool CheckAInfoType(Any ainfo, ref int alarmInfoLength)
        {
            var check = false;
            if (TypeInfo.GetType(ainfo.pRuntimeTypeHandle) == (ushort) TypeCode.ValueType && CheckAInfoStruct(ainfo.pRuntimeTypeHandle, ref alarmInfoLength))
            {
                check = true;
            }

            return check;
        }

        /// <summary>
        /// Requires exactly 12 fields. UInt16 is required at indices 0–3, 5, 6, 9 and 10 and UInt32
        /// at 4, 7 and 8, as CopyAlarmInfoToAny writes them, and field 11 must be a byte array. The
        /// loop leaves at the first field that fails.
        /// </summary>
        private static bool CheckAInfoStruct(nuint rthndl, ref int alarmInfoLength)
        {
            var valid = true;
            var nFields = TypeInfo.GetFieldAmount(rthndl);
            if (nFields == 12)
            {
                for (var i = 0; i < nFields; i++)
                {
                    var index = TypeInfo.GetFieldInfo(rthndl, i);
                    var rtfth = FieldInfo.GetTypeInfo(index);
                    switch (i)
                    {
                        case 0:
                        case 1:
                        case 2:
                        case 3:
                        case 5:
                        case 6:
                        case 9:
                        case 10:
                            if (TypeInfo.GetType(rtfth) != (ushort) TypeCode.UInt16)
                            {
                                valid = false;
                            }

                            break;
                        case 4:
                        case 7:
                        case 8:
                            if (TypeInfo.GetType(rtfth) != (ushort) TypeCode.UInt32)
                            {
                                valid = false;
                            }

                            break;
                        case 11:
                            // valid is assigned rather than only cleared, so the result of the
                            // array check decides the outcome for the last field.
                            valid = CheckAlarmInfoArray(rtfth, ref alarmInfoLength);
                            break;
                    }

                    if (!valid)
                    {
                        break;
                    }
                }
            }
            else
            {
                valid = false;
            }

            return valid;
        }
        
        /// <summary>
        /// Same test as CheckRecordType, applied to the type handle of the alarm info field: a
        /// value-type IEC array of BYTE. Its length is stored in alarmInfoLength only on success.
        /// </summary>
        private static bool CheckAlarmInfoArray(nuint rthndl, ref int alarmInfoLength)
        {
            var check = false;
            var rtfthType = TypeInfo.GetType(rthndl);
            var isIecArray = Eclr.Pcos.TypeInfo.IsIecArray(rthndl);
            
            nuint arrType = 0;
            if (rtfthType == (ushort) TypeCode.ValueType)
            {
                if (isIecArray)
                {
                    var arrLen = -1;
                    var ubound = -1;
                    Eclr.Pcos.TypeInfo.GetIecArrayProperty(rthndl, ref arrType, ref arrLen, ref ubound);
                    if (TypeInfo.GetType(arrType) == (ushort) TypeCode.Byte)
                    {
                        alarmInfoLength = arrLen;
                        check = true;
                    }
                }
            }

            return check;
        }

        /// <summary>
        /// Writes the alarm into a destination that passed CheckAInfoType. Offsets come from the
        /// destination's field metadata, and the pointer widths follow the UInt16/UInt32 pattern
        /// that CheckAInfoStruct enforces.
        /// </summary>
        public static unsafe void CopyAlarmInfoToAny(AlarmInfo src, Any dst)
        {
            var pAny = (byte*) dst.pValue;
            for (var i = 0; i < 12; i++)
            {
                var idx = TypeInfo.GetFieldInfo(dst.pRuntimeTypeHandle, i);
                var offset = FieldInfo.GetOffset(idx);
                switch (i)
                {
                    case 0: // blockType
                        var pBlockType = (ushort*) (pAny + offset);
                        *pBlockType = src.BlockType;
                        break;
                    case 1: // blockLength
                        var pBlockLength = (ushort*) (pAny + offset);
                        *pBlockLength = src.BlockLength;
                        break;
                    case 2: // blockVersion
                        var pBlockVersion = (ushort*) (pAny + offset);
                        *pBlockVersion = src.BlockVersion;
                        break;
                    case 3: // alarmType
                        var pAlarmType = (ushort*) (pAny + offset);
                        *pAlarmType = src.AlarmType;
                        break;
                    case 4: // api
                        var pApi = (uint*) (pAny + offset);
                        *pApi = src.Api;
                        break;
                    case 5: // slot
                        var pSlot = (ushort*) (pAny + offset);
                        *pSlot = src.Slot;
                        break;
                    case 6: // subslot
                        var pSubslot = (ushort*) (pAny + offset);
                        *pSubslot = src.Subslot;
                        break;
                    case 7: // moduleID
                        var pModuleId = (uint*) (pAny + offset);
                        *pModuleId = src.ModuleId;
                        break;
                    case 8: // submoduleID
                        var pSubmoduleId = (uint*) (pAny + offset);
                        *pSubmoduleId = src.SubmoduleId;
                        break;
                    case 9: // alarmSpecifier
                        var pAlarmSpecifier = (ushort*) (pAny + offset);
                        *pAlarmSpecifier = src.AlarmSpecifier;
                        break;
                    case 10: // userStructID
                        var pUserStructId = (ushort*) (pAny + offset);
                        *pUserStructId = src.UserStructId;
                        break;
                    case 11:
                        var pAlarmInfo = pAny + offset;
                        nuint alarmArrType = 0;
                        var alarmArrLen = 0;
                        var alarmUbound = 0;
                        // The array length is read again from field 11's type so the byte copy can
                        // be capped. Example: 40 bytes of AlarmInfoItem into a 32-element array
                        // copy 32 bytes; 10 bytes into a 32-element array copy 10 and leave the
                        // other 22 unchanged.
                        Eclr.Pcos.TypeInfo.GetIecArrayProperty(FieldInfo.GetTypeInfo(idx), ref alarmArrType, ref alarmArrLen, ref alarmUbound);
                        var alarmCount = Math.Min(src.AlarmInfoItem.Length, Math.Max(alarmArrLen, 0));
                        for (short j = 0; j < alarmCount; j++)
                        {
                            pAlarmInfo[j] = src.AlarmInfoItem[j];
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Keeps a module difference copy going across calls. ApiIndex and ModuleIndex point at the
        /// next module to copy in the ArDifference. NumberOfElements is the number of destination
        /// structs (1 for a single struct), and NumberOfSubmodules is the capacity of each
        /// submodule array. Finished is set once the cursor runs past the last module.
        /// </summary>
        public struct ModuleDiffBlockParameter
        {
            public int ApiIndex;
            public int ModuleIndex;
            public int NumberOfElements;
            public int NumberOfSubmodules;
            public bool Finished;
        }

        /// <summary>
        /// Moves the cursor to the next module in the same API, or else to module 0 of the next
        /// API; it returns true only when the cursor moved. Example: with APIs holding 2 and 1
        /// modules, (0,0) goes to (0,1), then (1,0), and from (1,0) the call sets Finished and
        /// returns false. An ApiIndex already past the end returns false and leaves Finished
        /// unchanged.
        /// </summary>
        public static bool NextDiffModuleAvailable(ArDifference moduleDiffBlock, ref ModuleDiffBlockParameter parameter)
        {
            var available = false;
            if (moduleDiffBlock.APIDifferences.Length > parameter.ApiIndex)
            {
                if (moduleDiffBlock.APIDifferences[parameter.ApiIndex].ModuleDifferences.Length - 1 > parameter.ModuleIndex)
                {
                    parameter.ModuleIndex++;
                    available = true;
                }
                else if (moduleDiffBlock.APIDifferences.Length - 1 > parameter.ApiIndex)
                {
                    parameter.ApiIndex++;
                    parameter.ModuleIndex = 0;
                    available = true;
                }
                else
                {
                    parameter.Finished = true;
                }
            }

            return available;
        }

        /// <summary>
        /// For an IEC array, numberOfElements receives the array length and the element struct is
        /// checked. For a single value-type struct the count is 1. Any other type returns false and
        /// leaves both counts unchanged. In the array case numberOfElements is set even when the
        /// struct check then fails.
        /// </summary>
        public static bool CheckModuleDiffBlockType(Any source, ref int numberOfElements, ref int numberOfSubmodules)
        {
            var check = false;
            var rthndl = source.pRuntimeTypeHandle;
            nuint baseType = 0;
            if (Eclr.Pcos.TypeInfo.IsIecArray(source.pRuntimeTypeHandle))
            {
                var ubound = -1;
                Eclr.Pcos.TypeInfo.GetIecArrayProperty(rthndl, ref baseType,
                    ref numberOfElements, ref ubound);
                check = CheckModuleDiffBlockStruct(baseType, ref numberOfSubmodules);
            }
            else if (IsFieldTypeEqual(rthndl, TypeCode.ValueType))
            {
                numberOfElements = 1;
                check = CheckModuleDiffBlockStruct(rthndl, ref numberOfSubmodules);
            }
            
            return check;
        }
        
        /// <summary>
        /// Requires exactly 7 fields: UInt16, UInt32, UInt16, UInt32, UInt16, UInt16 and then a
        /// submodule struct array. These are the seven fields CopyModuleDiffBlockToAny fills. Each
        /// field replaces check, so the loop stops at the first false.
        /// </summary>
        public static bool CheckModuleDiffBlockStruct(nuint rthndl, ref int numberOfSubmodules)
        {
            var check = true;
            var len = TypeInfo.GetFieldAmount(rthndl);
            if (len == 7)
            {
                for (var i = 0; i < len; i++)
                {
                    var idx = TypeInfo.GetFieldInfo(rthndl, i);
                    var rtfth = FieldInfo.GetTypeInfo(idx);
                    switch (i)
                    {
                        case 0: // ARUserId
                            check = IsFieldTypeEqual(rtfth, TypeCode.UInt16);
                            break;
                        case 1: // ID
                            check = IsFieldTypeEqual(rtfth, TypeCode.UInt32);
                            break;
                        case 2: // slot
                            check = IsFieldTypeEqual(rtfth, TypeCode.UInt16);
                            break;
                        case 3: // identNumber
                            check = IsFieldTypeEqual(rtfth, TypeCode.UInt32);
                            break;
                        case 4: // state
                            check = IsFieldTypeEqual(rtfth, TypeCode.UInt16);
                            break;
                        case 5: // numOfSubmodules
                            check = IsFieldTypeEqual(rtfth, TypeCode.UInt16);
                            break;
                        case 6:
                            check = CheckSubmoduleStructArray(rtfth, ref numberOfSubmodules);
                            break;
                    }

                    if (!check)
                    {
                        break;
                    }
                }
            }
            else
            {
                check = false;
            }

            return check;
        }

        /// <summary>
        /// The field must be an IEC array of a 4-field struct of UInt32, UInt16, UInt32, UInt16.
        /// arrayLength is set from the array before the element struct is checked, so it may change
        /// even when the result is false. A non-array returns false and leaves it unchanged.
        /// </summary>
        private static bool CheckSubmoduleStructArray(nuint rthndl, ref int arrayLength)
        {
            var check = false;
            nuint arrayType = 0;
            if (Eclr.Pcos.TypeInfo.IsIecArray(rthndl))
            {
                var ubound = -1;
                Eclr.Pcos.TypeInfo.GetIecArrayProperty(rthndl, ref arrayType, ref arrayLength,
                    ref ubound);
                var fieldAmount = Eclr.TypeInfo.GetFieldAmount(arrayType);
                if (fieldAmount == 4)
                {
                    for (var i = 0; i < fieldAmount; i++)
                    {
                        var idx = Eclr.TypeInfo.GetFieldInfo(arrayType, i);
                        var rtfth = FieldInfo.GetTypeInfo(idx);
                        switch (i)
                        {
                            case 0: // nodeId
                                check = IsFieldTypeEqual(rtfth,
                                    TypeCode.UInt32);
                                break;
                            case 1: // subslot
                                check = IsFieldTypeEqual(rtfth,
                                    TypeCode.UInt16);
                                break;
                            case 2: // identNumber
                                check = IsFieldTypeEqual(rtfth,
                                    TypeCode.UInt32);
                                break;
                            case 3: // state
                                check = IsFieldTypeEqual(rtfth,
                                    TypeCode.UInt16);
                                break;
                        }

                        if (!check)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    check = false;
                }
            }

            return check;
        }

        /// <summary>
        /// Writes modules one per destination element, starting at the cursor and moving it on
        /// after each element. It stops when all NumberOfElements are filled or
        /// NextDiffModuleAvailable reports no more modules. Because the cursor is moved after the
        /// last written element, a later call with the same parameter carries on from the next
        /// module. The destination must have passed CheckModuleDiffBlockType.
        /// </summary>
        public static unsafe StatusCode CopyModuleDiffBlockToAny(ArDifference moduleDifference, Any destination, ref ModuleDiffBlockParameter parameter)
        {
            var status = StatusCode.NoError;
            var pAny = (byte*) destination.pValue;
            // For an array this is the element struct handle. Otherwise it is the handle itself,
            // unless the array property query replaces it.
            var rthndl = ElementType(destination.pRuntimeTypeHandle);
            // Element arrIdx starts arrIdx * stride bytes into the destination. Example: with a
            // stride of 120, the slot field of element 2 lies at 240 plus slot's offset inside the
            // struct.
            var stride = TypeInfo.GetSize(rthndl);
            for (var arrIdx = 0; arrIdx < parameter.NumberOfElements; arrIdx++)
            {
                // A module with more submodules than the destination array holds stops the copy
                // with InvalidLength. Elements already written stay, and the cursor stays on the
                // rejected module. This check is the only thing that keeps CopyDiffSubmodulesToAny
                // inside the submodule array.
                if (moduleDifference.APIDifferences[parameter.ApiIndex].ModuleDifferences[parameter.ModuleIndex].SubmoduleDifferences.Length > parameter.NumberOfSubmodules)
                {
                    status = StatusCode.InvalidLength;
                    break;
                }
                
                var apiDiff = moduleDifference.APIDifferences[parameter.ApiIndex];
                var modDiff = apiDiff.ModuleDifferences[parameter.ModuleIndex];
                // Only i % 7 is used, so each pass covers the seven fields of one element.
                // Example: arrIdx 2 gives i from 14 to 20, which is fields 0 to 6.
                for (var i = 7 * arrIdx; i < 7 * arrIdx + 7; i++)
                {
                    var idx = TypeInfo.GetFieldInfo(rthndl, i % 7);
                    var offset = FieldInfo.GetOffset(idx) + arrIdx * stride;

                    var j = i % 7;
                    switch (j)
                    {
                        case 0: // ARUserId
                            SetWord(pAny, offset, moduleDifference.ARUserID);
                            break;
                        
                        case 1: // ID
                            SetDoubleWord(pAny, offset, apiDiff.ID);
                            break;
                        
                        case 2: // slot
                            SetWord(pAny, offset, modDiff.Slot);
                            break;

                        case 3: // identNumber
                            SetDoubleWord(pAny, offset, modDiff.IdentNumber);
                            break;
                        
                        case 4: // state
                            SetWord(pAny, offset, modDiff.State);
                            break;
                        
                        case 5: // numOfSubmodules
                            // Records the real submodule count, which can be lower than the array
                            // capacity. Entries beyond it are not written here.
                            SetWord(pAny, offset, (ushort) modDiff.SubmoduleDifferences.Length);
                            break;
                        
                        case 6: // submodules
                            var structRthndl = FieldInfo.GetTypeInfo(idx);
                            CopyDiffSubmodulesToAny(pAny, offset, structRthndl, modDiff.SubmoduleDifferences);
                            break;
                    }
                }
            
                // Called after each element, so when the modules run out before the destination is
                // full, the loop ends early and the remaining elements keep their earlier
                // contents.
                if (!NextDiffModuleAvailable(moduleDifference, ref parameter))
                {
                    break;
                }
            }
        
            return status;
        }

        /// <summary>
        /// Writes each submodule into the next element of the struct array that starts at
        /// structOffset. Each offset adds the field's offset, the array's position and i times the
        /// element size. The number written is submodules.Length, so stale entries after it remain
        /// unless ClearDiffModules ran first.
        /// </summary>
        private static unsafe void CopyDiffSubmodulesToAny(byte* pData, int structOffset, nuint rthndl, SubmoduleDifference[] submodules)
        {
            nuint arrType = 0;
            var arrLen = 0;
            var ubound = 0;
            Eclr.Pcos.TypeInfo.GetIecArrayProperty(rthndl, ref arrType, ref arrLen, ref ubound);
            for (var i = 0; i < submodules.Length; i++)
            {
                for (var j = 4 * i; j < 4 * i + 4; j++)
                {
                    var idx = TypeInfo.GetFieldInfo(arrType, j % 4);
                    var offset = FieldInfo.GetOffset(idx) + structOffset + i * TypeInfo.GetSize(arrType);

                    var k = j % 4;
                    switch (k)
                    {
                        case 0: // nodeId
                            SetDoubleWord(pData, offset, submodules[i].NodeID);
                            break;

                        case 1: // subslot
                            SetWord(pData, offset, submodules[i].Subslot);
                            break;

                        case 2: // identNumber
                            SetDoubleWord(pData, offset, submodules[i].IdentNumber);
                            break;

                        case 3: // state
                            SetWord(pData, offset, submodules[i].State);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Zeroes every field of all NumberOfElements destination structs, including
        /// NumberOfSubmodules entries of each submodule array. It uses the same offset scheme as
        /// CopyModuleDiffBlockToAny. The parameter is taken by value, so the cursor is not changed.
        /// </summary>
        public static unsafe void ClearDiffModules(Any destination, ModuleDiffBlockParameter parameter)
        {
            var pAny = (byte*) destination.pValue;
            var rthndl = ElementType(destination.pRuntimeTypeHandle);
            var stride = TypeInfo.GetSize(rthndl);
            for (var arrIdx = 0; arrIdx < parameter.NumberOfElements; arrIdx++)
            {
                for (var i = 7 * arrIdx; i < 7 * arrIdx + 7; i++)
                {
                    var idx = TypeInfo.GetFieldInfo(rthndl, i % 7);
                    var offset = FieldInfo.GetOffset(idx) + arrIdx * stride;

                    var j = i % 7;
                    switch (j)
                    {
                        case 0: // ARUserId
                            SetWord(pAny, offset, 0);
                            break;
                        
                        case 1: // ID
                            SetDoubleWord(pAny, offset, 0);
                            break;
                        
                        case 2: // slot
                            SetWord(pAny, offset, 0);
                            break;

                        case 3: // identNumber
                            SetDoubleWord(pAny, offset, 0);
                            break;
                        
                        case 4: // state
                            SetWord(pAny, offset, 0);
                            break;
                        
                        case 5: // numOfSubmodules
                            SetWord(pAny, offset, 0);
                            break;
                        
                        case 6: // submodules
                            var structRthndl = FieldInfo.GetTypeInfo(idx);
                            ClearDiffSubmodules(pAny, offset, structRthndl, parameter);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Same element and offset arithmetic as CopyDiffSubmodulesToAny, but the count is the
        /// NumberOfSubmodules capacity, so the whole array is zeroed rather than only the entries
        /// in use.
        /// </summary>
        private static unsafe void ClearDiffSubmodules(byte* pData, int structOffset, nuint rthndl, ModuleDiffBlockParameter parameter)
        {
            nuint arrType = 0;
            var arrLen = 0;
            var ubound = 0;
            Eclr.Pcos.TypeInfo.GetIecArrayProperty(rthndl, ref arrType, ref arrLen, ref ubound);
            for (var i = 0; i < parameter.NumberOfSubmodules; i++)
            {
                for (var j = 4 * i; j < 4 * i + 4; j++)
                {
                    var idx = TypeInfo.GetFieldInfo(arrType, j % 4);
                    var offset = FieldInfo.GetOffset(idx) + structOffset + i * TypeInfo.GetSize(arrType);

                    var k = j % 4;
                    switch (k)
                    {
                        case 0: // nodeId
                            SetDoubleWord(pData, offset, 0);
                            break;

                        case 1: // subslot
                            SetWord(pData, offset, 0);
                            break;

                        case 2: // identNumber
                            SetDoubleWord(pData, offset, 0);
                            break;

                        case 3: // state
                            SetWord(pData, offset, 0);
                            break;
                    }
                }
            }
        }
        
        /// <summary>
        /// arrType starts as the given handle, so unless the array query replaces it the handle
        /// itself is returned. This lets one caller handle both a single struct and an array of
        /// structs.
        /// </summary>
        private static nuint ElementType(nuint rthndl)
        {
            nuint arrType = rthndl;
            var arrLen = 0;
            var ubound = 0;
            Eclr.Pcos.TypeInfo.GetIecArrayProperty(rthndl, ref arrType, ref arrLen, ref ubound);
            return arrType;
        }

        /// <summary>
        /// Compares the type code of a runtime type handle with the given TypeCode, cast to the
        /// ushort that GetType returns.
        /// </summary>
        private static bool IsFieldTypeEqual(nuint rtfth, TypeCode typeCode)
        {
            return (Eclr.TypeInfo.GetType(rtfth) == (ushort) typeCode);
        }
        
        /// <summary>
        /// Stores a 16-bit value at a byte offset through a pointer cast, in the machine's own byte
        /// order.
        /// </summary>
        private static unsafe void SetWord(byte* pData, int offset, ushort value)
        {
            var pWord = (ushort*) (pData + offset);
            *pWord = value;
        }

        /// <summary>
        /// Stores a 32-bit value at a byte offset through a pointer cast, in the machine's own byte
        /// order.
        /// </summary>
        private static unsafe void SetDoubleWord(byte* pData, int offset, uint value)
        {
            var pDWord = (uint*) (pData + offset);
            *pDWord = value;
        }

        /// <summary>
        /// Reads the text of the IecString80's s field up to the first zero byte into a managed
        /// string.
        /// </summary>
        public static unsafe string GetString(IecString80 iecString)
        {
            return new string((sbyte*) iecString.s.GetIecString());
        }

        public static IecString80 GetIecString(string str)
        {
            return new IecString80(str);
        }

        /// <summary>
        /// Builds a temporary IecString80 from str and copies its s field into the caller's s
        /// field, so the caller's string is changed in place.
        /// </summary>
        public static void CopyStringToIecString(ref IecString80 iecString, string str)
        {
            var src = new IecString80(str);
            IecStringEx.Copy(ref src.s, ref iecString.s);
        }
    }
}
