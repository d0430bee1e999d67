/*
 * Converts a variable of elementary, structure, array or string type into a byte array and back,
 * through two IEC 61131 function blocks. PACK's __Process starts a job on a rising REQ edge and
 * hands it to the service thread. Its __cb walks SRC's type information through a PackUnpack
 * instance, copies the elementary values densely after an 8-byte PackStru header in DST, and
 * records there a 16-bit checksum built from the sequence of element type codes. UNPACK checks
 * that header, recomputes the checksum from DST's type in a first pass, and copies the bytes back
 * only if both checksum and size match. CRC16 supplies the static lookup table and the per-byte
 * update step.
 */
namespace PACK_FBs
{
    using System;
    using System.Iec61131Lib;
    using Eclr;
    using Iec61131.Engineering;
    using Iec61131.Engineering.Prototypes;
    using Iec61131.Engineering.Prototypes.Types;
    using Iec61131.Engineering.Prototypes.Common;
    using Iec61131.Engineering.Prototypes.Methods;
    using Iec61131.Engineering.Prototypes.Variables;
    using Iec61131.Engineering.Prototypes.Pragmas;
    using Eclr.Pcos;

    /// <summary>
    /// Holds state shared by every instance: the lookup table and the detected byte order, both
    /// filled on the first constructor call. At least one CRC16 must be constructed before the
    /// static methods give results; PACK and UNPACK do this in their constructors.
    /// </summary>
    public class CRC16 
    {
        /// <summary>
        /// 256 entries indexed by a byte value; null until the first constructor call fills it.
        /// </summary>
        private static UInt16[] crcT;
        /// <summary>
        /// Starts as ETYPEUNDEF, the zero default. addByteToCRC16 works only once this holds
        /// ELITTLE, and calcCRC16 swaps its result only for EBIG.
        /// </summary>
        private static eType s_eType;

        /// <summary>
        /// Fills the table and detects the byte order only on the first call; later calls find both
        /// already set and change nothing.
        /// </summary>
        public CRC16()
        {
            if (crcT == null)
            {
                // Each entry is the value the update step XORs in for the index formed from the
                // input byte and the low byte of the running value.
                crcT = new System.UInt16[256];
                crcT[0] = 0;
                crcT[1] = 4489;
                crcT[2] = 8978;
                crcT[3] = 12955;
                crcT[4] = 17956;
                crcT[5] = 22445;
                crcT[6] = 25910;
                crcT[7] = 29887;
                crcT[8] = 35912;
                crcT[9] = 40385;
                crcT[10] = 44890;
                crcT[11] = 48851;
                crcT[12] = 51820;
                crcT[13] = 56293;
                crcT[14] = 59774;
                crcT[15] = 63735;
                crcT[16] = 4225;
                crcT[17] = 264;
                crcT[18] = 13203;
                crcT[19] = 8730;
                crcT[20] = 22181;
                crcT[21] = 18220;
                crcT[22] = 30135;
                crcT[23] = 25662;
                crcT[24] = 40137;
                crcT[25] = 36160;
                crcT[26] = 49115;
                crcT[27] = 44626;
                crcT[28] = 56045;
                crcT[29] = 52068;
                crcT[30] = 63999;
                crcT[31] = 59510;
                crcT[32] = 8450;
                crcT[33] = 12427;
                crcT[34] = 528;
                crcT[35] = 5017;
                crcT[36] = 26406;
                crcT[37] = 30383;
                crcT[38] = 17460;
                crcT[39] = 21949;
                crcT[40] = 44362;
                crcT[41] = 48323;
                crcT[42] = 36440;
                crcT[43] = 40913;
                crcT[44] = 60270;
                crcT[45] = 64231;
                crcT[46] = 51324;
                crcT[47] = 55797;
                crcT[48] = 12675;
                crcT[49] = 8202;
                crcT[50] = 4753;
                crcT[51] = 792;
                crcT[52] = 30631;
                crcT[53] = 26158;
                crcT[54] = 21685;
                crcT[55] = 17724;
                crcT[56] = 48587;
                crcT[57] = 44098;
                crcT[58] = 40665;
                crcT[59] = 36688;
                crcT[60] = 64495;
                crcT[61] = 60006;
                crcT[62] = 55549;
                crcT[63] = 51572;
                crcT[64] = 16900;
                crcT[65] = 21389;
                crcT[66] = 24854;
                crcT[67] = 28831;
                crcT[68] = 1056;
                crcT[69] = 5545;
                crcT[70] = 10034;
                crcT[71] = 14011;
                crcT[72] = 52812;
                crcT[73] = 57285;
                crcT[74] = 60766;
                crcT[75] = 64727;
                crcT[76] = 34920;
                crcT[77] = 39393;
                crcT[78] = 43898;
                crcT[79] = 47859;
                crcT[80] = 21125;
                crcT[81] = 17164;
                crcT[82] = 29079;
                crcT[83] = 24606;
                crcT[84] = 5281;
                crcT[85] = 1320;
                crcT[86] = 14259;
                crcT[87] = 9786;
                crcT[88] = 57037;
                crcT[89] = 53060;
                crcT[90] = 64991;
                crcT[91] = 60502;
                crcT[92] = 39145;
                crcT[93] = 35168;
                crcT[94] = 48123;
                crcT[95] = 43634;
                crcT[96] = 25350;
                crcT[97] = 29327;
                crcT[98] = 16404;
                crcT[99] = 20893;
                crcT[100] = 9506;
                crcT[101] = 13483;
                crcT[102] = 1584;
                crcT[103] = 6073;
                crcT[104] = 61262;
                crcT[105] = 65223;
                crcT[106] = 52316;
                crcT[107] = 56789;
                crcT[108] = 43370;
                crcT[109] = 47331;
                crcT[110] = 35448;
                crcT[111] = 39921;
                crcT[112] = 29575;
                crcT[113] = 25102;
                crcT[114] = 20629;
                crcT[115] = 16668;
                crcT[116] = 13731;
                crcT[117] = 9258;
                crcT[118] = 5809;
                crcT[119] = 1848;
                crcT[120] = 65487;
                crcT[121] = 60998;
                crcT[122] = 56541;
                crcT[123] = 52564;
                crcT[124] = 47595;
                crcT[125] = 43106;
                crcT[126] = 39673;
                crcT[127] = 35696;
                crcT[128] = 33800;
                crcT[129] = 38273;
                crcT[130] = 42778;
                crcT[131] = 46739;
                crcT[132] = 49708;
                crcT[133] = 54181;
                crcT[134] = 57662;
                crcT[135] = 61623;
                crcT[136] = 2112;
                crcT[137] = 6601;
                crcT[138] = 11090;
                crcT[139] = 15067;
                crcT[140] = 20068;
                crcT[141] = 24557;
                crcT[142] = 28022;
                crcT[143] = 31999;
                crcT[144] = 38025;
                crcT[145] = 34048;
                crcT[146] = 47003;
                crcT[147] = 42514;
                crcT[148] = 53933;
                crcT[149] = 49956;
                crcT[150] = 61887;
                crcT[151] = 57398;
                crcT[152] = 6337;
                crcT[153] = 2376;
                crcT[154] = 15315;
                crcT[155] = 10842;
                crcT[156] = 24293;
                crcT[157] = 20332;
                crcT[158] = 32247;
                crcT[159] = 27774;
                crcT[160] = 42250;
                crcT[161] = 46211;
                crcT[162] = 34328;
                crcT[163] = 38801;
                crcT[164] = 58158;
                crcT[165] = 62119;
                crcT[166] = 49212;
                crcT[167] = 53685;
                crcT[168] = 10562;
                crcT[169] = 14539;
                crcT[170] = 2640;
                crcT[171] = 7129;
                crcT[172] = 28518;
                crcT[173] = 32495;
                crcT[174] = 19572;
                crcT[175] = 24061;
                crcT[176] = 46475;
                crcT[177] = 41986;
                crcT[178] = 38553;
                crcT[179] = 34576;
                crcT[180] = 62383;
                crcT[181] = 57894;
                crcT[182] = 53437;
                crcT[183] = 49460;
                crcT[184] = 14787;
                crcT[185] = 10314;
                crcT[186] = 6865;
                crcT[187] = 2904;
                crcT[188] = 32743;
                crcT[189] = 28270;
                crcT[190] = 23797;
                crcT[191] = 19836;
                crcT[192] = 50700;
                crcT[193] = 55173;
                crcT[194] = 58654;
                crcT[195] = 62615;
                crcT[196] = 32808;
                crcT[197] = 37281;
                crcT[198] = 41786;
                crcT[199] = 45747;
                crcT[200] = 19012;
                crcT[201] = 23501;
                crcT[202] = 26966;
                crcT[203] = 30943;
                crcT[204] = 3168;
                crcT[205] = 7657;
                crcT[206] = 12146;
                crcT[207] = 16123;
                crcT[208] = 54925;
                crcT[209] = 50948;
                crcT[210] = 62879;
                crcT[211] = 58390;
                crcT[212] = 37033;
                crcT[213] = 33056;
                crcT[214] = 46011;
                crcT[215] = 41522;
                crcT[216] = 23237;
                crcT[217] = 19276;
                crcT[218] = 31191;
                crcT[219] = 26718;
                crcT[220] = 7393;
                crcT[221] = 3432;
                crcT[222] = 16371;
                crcT[223] = 11898;
                crcT[224] = 59150;
                crcT[225] = 63111;
                crcT[226] = 50204;
                crcT[227] = 54677;
                crcT[228] = 41258;
                crcT[229] = 45219;
                crcT[230] = 33336;
                crcT[231] = 37809;
                crcT[232] = 27462;
                crcT[233] = 31439;
                crcT[234] = 18516;
                crcT[235] = 23005;
                crcT[236] = 11618;
                crcT[237] = 15595;
                crcT[238] = 3696;
                crcT[239] = 8185;
                crcT[240] = 63375;
                crcT[241] = 58886;
                crcT[242] = 54429;
                crcT[243] = 50452;
                crcT[244] = 45483;
                crcT[245] = 40994;
                crcT[246] = 37561;
                crcT[247] = 33584;
                crcT[248] = 31687;
                crcT[249] = 27214;
                crcT[250] = 22741;
                crcT[251] = 18780;
                crcT[252] = 15843;
                crcT[253] = 11370;
                crcT[254] = 7921;
                crcT[255] = 3960;
            }

            if (CRC16.s_eType == eType.ETYPEUNDEF)
            {
                CRC16.s_eType = CRC16.determineEndianType();
            }
        }

        /// <summary>
        /// Maps the platform check onto the two detected eType values; it does not return
        /// ETYPEUNDEF.
        /// </summary>
        private static eType determineEndianType()
        {
            if (Helper.IsLittleEndian() == true)
            {
                return eType.ELITTLE;
            }

            return eType.EBIG;
        }

        /// <summary>
        /// Runs the table update over streamLength bytes, starting from 0, and returns the result;
        /// a zero length returns 0 without reading pStream. On a big-endian host the two result
        /// bytes are swapped, e.g. 0x1234 becomes 0x3412. Needs the table filled by a constructor
        /// call.
        /// </summary>
        static public unsafe UInt16 calcCRC16(
            byte* pStream,
            UInt32 streamLength)
        {
            UInt16 usRet = 0;

            byte* pPointer = pStream;

            for (; streamLength > 0; streamLength--)
            {
                // Each step indexes the table with the input byte XOR the low byte of the running
                // value, then XORs in the old high byte shifted down, so the running value stays
                // 16 bits.
                usRet = (UInt16)(crcT[(*pPointer) ^ (byte)usRet] ^ (byte)(usRet >> 8));
                pPointer++;
            }

            if (CRC16.s_eType == eType.EBIG)
            {
                usRet = (UInt16)(((usRet & 0xff) << 8) | ((usRet & 0xff00) >> 8));

            }
    
            return usRet;
        }


        /// <summary>
        /// Applies the same single-byte update step as calcCRC16 to the caller's running value. It
        /// succeeds only when s_eType is ELITTLE; otherwise the value is left unchanged and false
        /// is returned, which elementaryCrcNCopy reports as NOTIMPLEMENTED.
        /// </summary>
        static public bool addByteToCRC16(
            Byte inputByte,
            ref UInt16 rusCRC16)
        {
            bool boOK = false;

            if (CRC16.s_eType == eType.ELITTLE)
            {
                rusCRC16 = (UInt16)(crcT[inputByte ^ (byte)rusCRC16] ^ (byte)(rusCRC16 >> 8));
                boOK = true;
            }

            // A result of 0 is replaced by 1, so after a successful step the running value is
            // never 0 and the next step starts from 1 instead.
            if (boOK && rusCRC16 == 0)
            {
                rusCRC16 = 1;
            }

            return boOK;
        }
    }

    /// <summary>
    /// Function block that packs SRC into the byte array DST. Work starts on a rising REQ edge in
    /// __Process and runs in __cb on the service thread; the outcome reaches ERROR_ID on a later
    /// __Process call, once DONE is set.
    /// </summary>
    [FunctionBlock]
    [NotOverridable()]
    public class PACK : ServiceFB
    {
        /// <summary>
        /// Constructing it fills the CRC16 table and byte order that addByteToCRC16 needs during
        /// the walk.
        /// </summary>
        CRC16 crc16Inst;
        /// <summary>
        /// Per-instance walker state shared between __Process and __cb; its inUse flag keeps a
        /// second job of this instance from starting while one runs.
        /// </summary>
        PackUnpack packInst;

        [Input]
        public Boolean REQ;
        [Output()]
        public Boolean DONE;
        [Output()]
        public Boolean BUSY;
        [Output()]
        public Boolean ERROR;
        [Output()]
        [DataType("UINT")]
        public ErrorValues ERROR_ID;
        /// <summary>
        /// Total bytes written to DST, header included; stays 0 unless a pack succeeds.
        /// </summary>
        [Output()]
        [DataType("UDINT")]
        public UInt32 CNT;
        [InOut]
        public System.Iec61131Lib.Any SRC;
        [InOut]
        public System.Iec61131Lib.Any DST;

        /// <summary>
        /// REQ as seen on the previous __Process call, for edge detection.
        /// </summary>
        private bool bExecute1;
        /// <summary>
        /// Result of the last __cb, written there before DONE so __Process can publish it once it
        /// sees DONE.
        /// </summary>
        private ErrorValues tempError;
        /// <summary>
        /// SRC and DST addresses captured when the job starts; __Process compares them on each call
        /// to notice SRC or DST being rebound while REQ is high.
        /// </summary>
        private unsafe void* pSrc;
        private unsafe void* pDst;

        public PACK()
        {
            this.packInst = new PackUnpack();
            this.crc16Inst = new CRC16();
        }

        /// <summary>
        /// Resets the error outputs and the nesting depth that getCRCAndCopy counts from.
        /// </summary>
        [Initialization()]
        public void __Init()
        {
            this.ERROR_ID = ErrorValues.PACK_OK;
            ERROR = false;
            this.tempError = ErrorValues.PACK_OK;
            this.packInst.nDepth = 0;
        }

        /// <summary>
        /// Succeeds only when DST is an IEC array of an elementary element type whose total size
        /// exceeds the header, and then sets outArrSize to elements times element size. Example: 14
        /// one-byte elements give 14 &gt; 8, so outArrSize = 14. An array of structures, or one of
        /// 8 bytes or less, fails, and __cb reports PBUFF2SMALL.
        /// </summary>
        unsafe bool setOutputArraySize()
        {
            bool boRet = false;
            nuint nuiTypeId = default(nuint);
            int iElements = 0;
            int iBase = 0;

            if (Eclr.Pcos.TypeInfo.IsIecArray(this.packInst.pvPackedData.pRuntimeTypeHandle)
            && Eclr.Pcos.TypeInfo.GetIecArrayProperty(
                this.packInst.pvPackedData.pRuntimeTypeHandle,
                ref nuiTypeId,
                ref iElements,
                ref iBase))
            {
                // Element type code taken from the handle reported for the array's elements.
                ElemType memberType = (ElemType)Eclr.TypeInfo.GetType(nuiTypeId);
                int sizeOfType;
                bool isElementary;

                if (this.packInst.checkType(memberType, out sizeOfType, out isElementary))
                {
                    if (isElementary)
                    {
                        int newSize = iElements * sizeOfType;

                        // Strictly greater: an array only as large as the header has no room for
                        // data.
                        if (newSize > sizeof(PackStru))
                        {
                            this.packInst.outArrSize = newSize;
                            boRet = true;
                        }
                    }
                }
            }

            return boRet;

        }

        /// <summary>
        /// Called each cycle. Any change of REQ clears DONE and the error state. A rising edge then
        /// either announces the job or, if this instance's job is still running, reports ONEINST
        /// with DONE set at once. A falling edge only clears the outputs.
        /// </summary>
        [Execution()]
        public unsafe void __Process()
        {
            if (this.REQ != this.bExecute1)
            {
                this.bExecute1 = this.REQ;
                this.DONE = false;
                this.ERROR_ID = ErrorValues.PACK_OK;
                this.ERROR = false;
                this.tempError = ErrorValues.PACK_OK;

                if (this.REQ)
                {
                    // DST is the packed byte buffer and SRC the data to read; UNPACK binds them
                    // the other way round.
                    this.packInst.pvPackedData = this.DST;
                    this.packInst.pvData = this.SRC;

                    if (!this.packInst.inUse)
                    {
                        this.packInst.inUse = true;
                        this.BUSY = true;
                        this.pSrc = this.SRC.pValue;
                        this.pDst = this.DST.pValue;

                        // Queues this block on the service thread, which later calls __cb; BUSY
                        // stays true until __cb clears it.
                        ServiceThread.AnnounceService(this);
                    }
                    else
                    {
                        this.ERROR_ID = ErrorValues.ONEINST;
                        this.ERROR = true;
                        this.DONE = true;
                    }
                }
            }

            // While REQ is high, a change of either bound address since the job started is
            // reported as ONEINST, unless an error is already shown.
            if (this.REQ
            && ((this.pSrc != this.SRC.pValue) || (this.pDst != this.DST.pValue)))
            {
                if (this.ERROR_ID == ErrorValues.PACK_OK)
                {
                    this.ERROR_ID = ErrorValues.ONEINST;
                    this.ERROR = true;
                }

            }

            // Once __cb has set DONE, its result in tempError is copied out. This happens only if
            // no error is already shown, so an earlier ONEINST is kept.
            if (this.REQ && this.DONE && (this.ERROR_ID == ErrorValues.PACK_OK))
            {
                this.ERROR_ID = tempError;
                this.ERROR = (this.ERROR_ID == ErrorValues.PACK_OK) ? (false) : (true);
            }
        }

        /// <summary>
        /// The announced work, run on the service thread: SRC is packed after the header of DST,
        /// and the result reaches the outputs on the next cycles.
        /// </summary>
        public override unsafe void __cb()
        {
            // The header sits at the start of DST and data goes right after it. usedSize starts at
            // the header size so the buffer limit check in elementaryCrcNCopy counts the header.
            PackStru* pHead = (PackStru*)this.packInst.pvPackedData.pValue;
            this.packInst.err = ErrorValues.PACK_OK;
            this.packInst.usedSize = (UInt32)sizeof(PackStru);
            // Reset so that a failed pack leaves CNT at 0.
            this.CNT = 0;

            if (!this.setOutputArraySize())
            {
                this.packInst.err = ErrorValues.PBUFF2SMALL;
            }
            else
            {
                // pHead + 1 advances by one PackStru, to the first byte after the header.
                ushort crc = this.PackData((byte*)(pHead + 1), (byte*)this.packInst.pvData.pValue);

                // The header is written only on success; after a failure the header bytes keep
                // what they held, and values copied before the error may follow them.
                if (this.packInst.err == ErrorValues.PACK_OK)
                {
                    pHead->usVer = Version.firstVer;
                    pHead->usTypeCRC = crc;
                    // Worked example: for SRC a structure of an Int16 and a Real32 field, 2 + 4
                    // bytes are packed, so usedSize = 8 + 6 = 14, ulDataSize = 6 and CNT = 14.
                    // With outArrSize 13, the second field fails the limit check (10 + 4 > 13) and
                    // the result is PBUFF2SMALL.
                    pHead->ulDataSize = this.packInst.usedSize - (UInt32)sizeof(PackStru);
                    this.CNT = this.packInst.usedSize;
                }
            }

            // tempError is set before inUse, BUSY and DONE are released, so the result is in place
            // when __Process sees DONE.
            this.tempError = this.packInst.err;
            this.packInst.inUse = false;
            this.BUSY = false;
            this.DONE = true;
        }

        /// <summary>
        /// Points the walker at the packed output and at SRC, rejects a top-level type checkType
        /// does not know, and runs one walk that both adds type codes to the checksum and copies
        /// values. Returns the checksum, or 0 when the type is rejected.
        /// </summary>
        unsafe ushort PackData(
            byte* pPackedData,
            byte* pData)
        {
            bool isElementary;
            ElemType memberType;
            ushort crcInStrut = 0;
            ushort crcRet = 0;
            int sizeOfType;

            this.packInst.pPackD = pPackedData;
            this.packInst.pData = pData;

            // The type of SRC decides how the data is walked. A type that checkType rejects is
            // reported as TYPEERR, as UNPACK does.
            memberType = (ElemType)Eclr.TypeInfo.GetType(this.packInst.pvData.pRuntimeTypeHandle);

            if (this.packInst.checkType(memberType, out sizeOfType, out isElementary))
            {
                // crcInStrut starts at 0, and only type codes are fed in, so the checksum depends
                // on the sequence of element types and not on the values.
                crcRet = this.packInst.getCRCAndCopy(this.packInst.pvData.pRuntimeTypeHandle, ref crcInStrut, Jobs.FPACK | Jobs.COPY | Jobs.CRC16);
            }
            else
            {

                this.packInst.err = ErrorValues.TYPEERR;
            }

            return crcRet;
        }
    }

    /// <summary>
    /// Walker state for one PACK or UNPACK instance. It holds the two Any bindings, the read and
    /// write pointers that the recursive walk advances, the first error, which stops every loop
    /// once set, the bytes used and the output limit.
    /// </summary>
    public class PackUnpack 
    {
        public System.Iec61131Lib.Any pvPackedData;
        public System.Iec61131Lib.Any pvData;
        /// <summary>
        /// Bytes of DST used so far, header included; only the pack path updates it.
        /// </summary>
        public UInt32 usedSize;
        /// <summary>
        /// Current nesting level of the walk; 0 at the top.
        /// </summary>
        public UInt16 nDepth;
        /// <summary>
        /// First error of the current job; each loop in getCRCAndCopy stops once this is not
        /// PACK_OK.
        /// </summary>
        public ErrorValues err;
        HelperEnums eType;
        /// <summary>
        /// Write position in the packed buffer. It moves forward by each copied element, so packed
        /// data is dense with no padding between members.
        /// </summary>
        public unsafe byte* pPackD;
        /// <summary>
        /// Position of the current value in the unpacked variable; recomputed from field offsets or
        /// element strides before each member.
        /// </summary>
        public unsafe byte* pData;
        /// <summary>
        /// Byte capacity of DST computed by setOutputArraySize; only PACK sets it.
        /// </summary>
        public int outArrSize;
        /// <summary>
        /// Set when a job is announced and cleared at the end of __cb.
        /// </summary>
        public bool inUse;
       
        /// <summary>
        /// The byte order is fixed per instance here; copyBuffer chooses straight or reversed
        /// copies from it.
        /// </summary>
        public PackUnpack()
        {
            if (Eclr.Helper.IsLittleEndian() == true)
            {
                this.eType = HelperEnums.ELITTLE;
            }
            else
            {
                this.eType = HelperEnums.EBIG;
            }
        }

        /// <summary>
        /// Maps a type to the unsigned type of the same width, e.g. Int16 and Uint16 both give
        /// Uint16 and Real32 gives Uint32. The checksum therefore tells widths apart, but not
        /// signed, unsigned or floating types of the same width. Any other type, ValueType
        /// included, gives End (0), which elementaryCrcNCopy treats as INTERN.
        /// </summary>
        ElemType toUns(ElemType inputType)
        {
            ElemType retVal = ElemType.End;

            switch (inputType)
            {
            case ElemType.Bool:
            case ElemType.Char:
            case ElemType.Int8:
            case ElemType.Uint8:
                {
                    retVal = ElemType.Uint8;
                }
                break;

            case ElemType.Int16:
            case ElemType.Uint16:
                {
                    retVal = ElemType.Uint16;
                }
                break;

            case ElemType.Int32:
            case ElemType.Uint32:
            case ElemType.Real32:
                {
                    retVal = ElemType.Uint32;
                }
                break;

            case ElemType.Int64:
            case ElemType.Uint64:
            case ElemType.Real64:
                {
                    retVal = ElemType.Uint64;
                }
                break;
            }

            return retVal;
        }

        /// <summary>
        /// Accepts the twelve elementary codes with their byte size, and ValueType as
        /// non-elementary with size 0. Every other code returns false with both outputs at their
        /// defaults.
        /// </summary>
        public bool checkType(ElemType elementaryDataType, out int sizeOfType, out bool isElementary)
        {
            isElementary = false;
            sizeOfType = 0;
            bool boOK = false;

            switch (elementaryDataType)
            {
            case ElemType.Bool:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 1;
                }
                break;

            case ElemType.Char:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 1;
                }
                break;

            case ElemType.Int16:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 2;
                }
                break;

            case ElemType.Int32:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 4;
                }
                break;

            case ElemType.Int64:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 8;
                }
                break;

            case ElemType.Int8:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 1;
                }
                break;

            case ElemType.Real32:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 4;
                }
                break;

            case ElemType.Real64:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 8;
                }
                break;

            case ElemType.Uint16:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 2;
                }
                break;

            case ElemType.Uint32:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 4;
                }
                break;

            case ElemType.Uint64:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 8;
                }
                break;

            case ElemType.Uint8:
                {
                    isElementary = true;
                    boOK = true;
                    sizeOfType = 1;
                }
                break;

            // Only this code passes as non-elementary, so structures, arrays and strings must
            // report it to be walked member by member.
            case ElemType.ValueType:
                {
                    isElementary = false;
                    boOK = true;
                    sizeOfType = 0;
                }
                break;
            }

            return boOK;
        }

        /// <summary>
        /// Copies one value of 1, 2, 4 or 8 bytes and returns the byte count. On a big-endian host
        /// the bytes are reversed, so the packed side is least significant byte first on either
        /// host: a 2-byte 0x1234 is packed as 34 12. Any other size, or a null pointer, returns -1,
        /// which callers turn into TYPEERR.
        /// </summary>
        public unsafe int copyBuffer(byte* pDestination, byte* pData, int nSizeOfType)
        {
            byte* pDest = pDestination;
            byte* pSrc = pData;
            int returnValue = -1;

            if ((pDest != null) && (pSrc != null))
            {
                switch (this.eType)
                {
                case HelperEnums.ELITTLE:       // copying byte by byte in correct order
                    switch (nSizeOfType)
                    {
                    case 1:
                        {
                            *pDest = *pSrc;
                            returnValue = 1;
                        }
                        break;

                    case 2:
                        {
                            *pDest = *pSrc;
                            *(pDest + 1) = *(pSrc + 1);
                            returnValue = 2;
                        }
                        break;

                    case 4:
                        {
                            *pDest = *pSrc;
                            *(pDest + 1) = *(pSrc + 1);
                            *(pDest + 2) = *(pSrc + 2);
                            *(pDest + 3) = *(pSrc + 3);
                            returnValue = 4;
                        }
                        break;

                    // A size of 3 copies nothing and keeps the -1 result.
                    case 3:
                        {
                        }
                        break;

                    case 8:
                        {
                            *pDest = *pSrc;
                            *(pDest + 1) = *(pSrc + 1);
                            *(pDest + 2) = *(pSrc + 2);
                            *(pDest + 3) = *(pSrc + 3);
                            *(pDest + 4) = *(pSrc + 4);
                            *(pDest + 5) = *(pSrc + 5);
                            *(pDest + 6) = *(pSrc + 6);
                            *(pDest + 7) = *(pSrc + 7);
                            returnValue = 8;
                        }
                        break;

                    }
                    break;

                case HelperEnums.EBIG:      // copying byte by byte in reversed order
                    switch (nSizeOfType)
                    {
                    case 1:
                        {
                            *pDest = *pSrc;
                            returnValue = 1;
                        }
                        break;

                    case 2:
                        {
                            *(pDest + 1) = *(pSrc);
                            *pDest = *(pSrc + 1);
                            returnValue = 2;
                        }
                        break;

                    case 4:
                        {
                            *(pDest + 3) = *(pSrc);
                            *(pDest + 2) = *(pSrc + 1);
                            *(pDest + 1) = *(pSrc + 2);
                            *pDest = *(pSrc + 3);
                            returnValue = 4;
                        }
                        break;

                    case 3:
                        {
                        }
                        break;

                    case 8:
                        {
                            *(pDest + 7) = *(pSrc);
                            *(pDest + 6) = *(pSrc + 1);
                            *(pDest + 5) = *(pSrc + 2);
                            *(pDest + 4) = *(pSrc + 3);
                            *(pDest + 3) = *(pSrc + 4);
                            *(pDest + 2) = *(pSrc + 5);
                            *(pDest + 1) = *(pSrc + 6);
                            *pDest = *(pSrc + 7);
                            returnValue = 8;
                        }
                        break;

                    }
                    break;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Depth rises here and is capped at MAXNEST (12); getCRCAndCopy lowers it again when it
        /// leaves a structure, so each walk starts from the depth __Init set.
        /// </summary>
        bool checkAndIncrementNestingDepth()
        {
            bool boOk = false;

            // With MAXNEST 12, the depth may rise from 0 through 11, so at most 12 structure,
            // array or string levels are open at once; the next one is refused, and getCRCAndCopy
            // reports MAXNESTING.
            if (this.nDepth < (int)HelperEnums.MAXNEST)
            {
                this.nDepth++;
                boOk = true;
            }

            return boOk;
        }

        /// <summary>
        /// Walks a type: an elementary one goes to elementaryCrcNCopy, a structure is walked field
        /// by field at the field offsets, an IEC array element by element and an IEC (W)STRING as
        /// its header and the characters after it, one nesting level deeper. Returns the running
        /// checksum.
        /// </summary>
        public unsafe ushort getCRCAndCopy(nuint typeHandle, ref ushort crc, Jobs jobs)
        {
            // Every type reaching here, the top one and each member, is checked again, so an
            // unknown member type stops the walk with TYPEERR.
            ElemType memberType = (ElemType)Eclr.TypeInfo.GetType(typeHandle);
            int sizeOfType;
            bool isElementary;

            if (!this.checkType(memberType, out sizeOfType, out isElementary))
            {
                this.err = ErrorValues.TYPEERR;
            }
            else if (isElementary)
            {
                this.elementaryCrcNCopy(memberType, sizeOfType, ref crc, jobs);
            }
            else if (this.checkAndIncrementNestingDepth())
            {
                // pStruct keeps the start of this aggregate, because elementaryCrcNCopy moves
                // pData on and each member's position is recomputed from this start.
                byte* pStruct = this.pData;
                int fields = Eclr.TypeInfo.GetFieldAmount(typeHandle);
                nuint elemType = 0;
                int elements = 0;
                int bound = 0;

                // The type information of an IEC array reports only its Anchor, the first element.
                if (Eclr.Pcos.TypeInfo.GetIecArrayProperty(typeHandle, ref elemType, ref elements, ref bound))
                {
                    // Setting fields to 0 skips the field loop, so an array is walked only element
                    // by element.
                    fields = 0;

                    for (int i = 0; i < elements && this.err == ErrorValues.PACK_OK; i++)
                    {
                        // Elements are read at the stride of the element type's full size, e.g.
                        // element 3 of an array of 4-byte values lies at pStruct + 12.
                        this.pData = pStruct + i * Eclr.TypeInfo.GetSize(elemType);
                        this.getCRCAndCopy(elemType, ref crc, jobs);
                    }
                }

                // Fields are taken in the order the type information gives them; the packed output
                // follows this order, and UNPACK walks the same order for a matching type.
                for (int i = 0; i < fields && this.err == ErrorValues.PACK_OK; i++)
                {
                    nuint field = Eclr.TypeInfo.GetFieldInfo(typeHandle, i);
                    this.pData = pStruct + Eclr.FieldInfo.GetOffset(field);
                    this.getCRCAndCopy(Eclr.FieldInfo.GetTypeInfo(field), ref crc, jobs);
                }

                // The type information of an IEC (W)STRING reports only its 4-byte header s; the
                // characters follow it to the end of the layout, one byte each (WSTRING: 16 bits).
                if (Eclr.Pcos.TypeInfo.IsIecString(typeHandle) || Eclr.Pcos.TypeInfo.IsIecWString(typeHandle))
                {
                    int charSize = Eclr.Pcos.TypeInfo.IsIecWString(typeHandle) ? sizeof(ushort) : sizeof(byte);

                    // Example: with one-byte characters and a reported size of 14, i takes 4 to
                    // 13, so ten characters are processed whatever the string's current content.
                    for (int i = sizeof(IecStringEx); i + charSize <= Eclr.TypeInfo.GetSize(typeHandle) && this.err == ErrorValues.PACK_OK; i += charSize)
                    {
                        this.pData = pStruct + i;
                        // Each character goes through the elementary step as Uint8 or Uint16, so
                        // its type code enters the checksum and it is copied like any value of
                        // that width.
                        this.elementaryCrcNCopy(charSize == sizeof(byte) ? ElemType.Uint8 : ElemType.Uint16, charSize, ref crc, jobs);
                    }
                }

                // Depth is lowered on every exit from this branch, error or not, so it stays
                // balanced; the refused case below never raised it.
                this.nDepth--;
            }
            else
            {
                this.err = ErrorValues.MAXNESTING;
            }

            return crc;
        }

        /// <summary>
        /// Handles one elementary value at pData. For the checksum it feeds the value's unsigned
        /// type code into usReceivedCRC; for a copy it moves sizeOfType bytes between pData and
        /// pPackD, advancing both. FPACK and FUNPACK together, or no job bits at all, give INTERN.
        /// Returns whether the last requested step succeeded.
        /// </summary>
        unsafe bool elementaryCrcNCopy(
            ElemType memberType,
            int sizeOfType,
            ref ushort usReceivedCRC,
            Jobs usJobs)
        {
            bool boOK = false;
            bool err = false;

            if ((usJobs & Jobs.FPACK) == Jobs.FPACK
            && (usJobs & Jobs.FUNPACK) == Jobs.FUNPACK)
            {
                this.err = ErrorValues.INTERN;
                return false;
            }

            if (usJobs != Jobs.FINVALID)
            {
                if ((usJobs & Jobs.FPACK) == Jobs.FPACK)
                {
                    if ((usJobs & Jobs.CRC16) == Jobs.CRC16)
                    {
                        // The type code, not the value, enters the checksum; for an Int16 this is
                        // Uint16, code 7.
                        byte val8 = (byte)toUns(memberType);

                        // 0 means toUns knew no mapping for this type.
                        if (val8 != 0)
                        {
                            if (CRC16.addByteToCRC16(val8, ref usReceivedCRC))
                            {
                                boOK = true;
                            }
                            else
                            {
                                this.err = ErrorValues.NOTIMPLEMENTED;
                                err = true;
                            }
                        }
                        else
                        {
                            this.err = ErrorValues.INTERN;
                            err = true;
                        }
                    }

                    if (((usJobs & Jobs.COPY) == Jobs.COPY) && (err == false))
                    {
                        // boOK is reset so the result reports the copy, not the checksum step
                        // before it.
                        boOK = false;

                        if (sizeOfType != 0)
                        {
                            int totalbytes = 0;
                            // The limit includes the header, since usedSize started at its size.
                            // An element that would end past outArrSize is not copied, and the
                            // walk stops with PBUFF2SMALL.
                            if (this.outArrSize >= this.usedSize + sizeOfType)
                            {
                                // Writes at pPackD in packed byte order and reads the value at
                                // pData.
                                totalbytes = this.copyBuffer(this.pPackD, this.pData, sizeOfType);

                                if (totalbytes != -1)
                                {
                                    this.usedSize += (UInt32)totalbytes;
                                    this.pPackD += totalbytes;
                                    this.pData += totalbytes;
                                    boOK = true;
                                }
                                else
                                {
                                    this.err = ErrorValues.TYPEERR;
                                }

                            }
                            else
                            {
                                this.err = ErrorValues.PBUFF2SMALL;
                            }
                        }
                    }
                }
                else if ((usJobs & Jobs.FUNPACK) == Jobs.FUNPACK)
                {

                    if ((usJobs & Jobs.CRC16) == Jobs.CRC16)
                    {
                        byte val8 = (byte)toUns(memberType);

                        if (val8 != 0)
                        {
                            if (CRC16.addByteToCRC16(val8, ref usReceivedCRC))
                            {
                                // The unpack checksum pass advances both pointers by the element
                                // size without copying, so its end position gives the packed size
                                // that UnPackData compares with the header. CRC16 and COPY in one
                                // unpack call would advance them twice; UnPackData runs them as
                                // separate passes.
                                this.pPackD += sizeOfType;
                                this.pData += sizeOfType;
                                boOK = true;
                            }
                            else
                            {
                                this.err = ErrorValues.NOTIMPLEMENTED;
                                err = true;
                            }
                        }
                        else
                        {
                            this.err = ErrorValues.INTERN;
                            err = true;
                        }
                    }

                    if (((usJobs & Jobs.COPY) == Jobs.COPY) && (err == false))
                    {
                        boOK = false;

                        if (sizeOfType != 0)
                        {
                            int totalBytes = 0;

                            // The direction is reversed from packing: packed bytes at pPackD are
                            // written to pData. No buffer limit is checked here; the size
                            // comparison in UnPackData before this pass bounds what is read.
                            totalBytes = this.copyBuffer(this.pData, this.pPackD, sizeOfType);

                            if (totalBytes != -1)
                            {
                                this.pPackD += totalBytes;
                                this.pData += totalBytes;
                                boOK = true;
                            }
                            else
                            {
                                this.err = ErrorValues.TYPEERR;
                                err = true;

                            }
                        }
                    }
                }
            }
            else
            {
                this.err = ErrorValues.INTERN;
            }

            return boOK;
        }
    }

    /// <summary>
    /// Function block that restores DST from a byte array SRC written by PACK; SRC is the packed
    /// side here.
    /// </summary>
    [FunctionBlock]
    [NotOverridable()]
    public class UNPACK : ServiceFB
    {
        /// <summary>
        /// Constructing it fills the static CRC16 state used by the checksum pass.
        /// </summary>
        CRC16 crc16Inst;
        /// <summary>
        /// Per-instance walker; here pvPackedData is SRC and pvData is DST.
        /// </summary>
        PackUnpack unPackInst;

        [Input]
        public Boolean REQ;
        [Output()]
        public Boolean DONE;
        [Output()]
        public Boolean BUSY;
        [Output()]
        public Boolean ERROR;
        [Output()]
        [DataType("UINT")]
        public ErrorValues ERROR_ID;
        [InOut]
        public System.Iec61131Lib.Any SRC;
        [InOut]
        public System.Iec61131Lib.Any DST;

        /// <summary>
        /// REQ from the previous __Process call, for edge detection.
        /// </summary>
        private bool bExecute1;
        /// <summary>
        /// Result of __cb, published by __Process after DONE.
        /// </summary>
        private ErrorValues tempError;
        /// <summary>
        /// Addresses bound at job start, compared while REQ is high.
        /// </summary>
        private unsafe void* pSrc;
        private unsafe void* pDst;

        public UNPACK()
        {
            this.unPackInst = new PackUnpack();
            this.crc16Inst = new CRC16();
        }

        /// <summary>
        /// Resets the error state and the nesting depth the walk counts from.
        /// </summary>
        [Initialization()]
        public void __Init()
        {
            this.ERROR_ID = ErrorValues.PACK_OK;
            this.ERROR = false;
            this.tempError = ErrorValues.PACK_OK;
            this.unPackInst.nDepth = 0;
        }

        /// <summary>
        /// Same sequence as PACK.__Process: any REQ edge resets the outputs, and a rising edge
        /// announces the job unless one is running (ONEINST). Address changes while REQ is high
        /// raise ONEINST, and the __cb result is published after DONE.
        /// </summary>
        [Execution()]
        public unsafe void __Process()
        {
            if (this.REQ != this.bExecute1)
            {
                this.bExecute1 = this.REQ;
                this.DONE = false;
                this.ERROR_ID = ErrorValues.PACK_OK;
                this.ERROR = false;
                this.tempError = ErrorValues.PACK_OK;

                if (this.REQ)
                {
                    this.unPackInst.pvPackedData = this.SRC;
                    this.unPackInst.pvData = this.DST;

                    if (!this.unPackInst.inUse)
                    {
                        this.unPackInst.inUse = true;
                        this.BUSY = true;
                        this.pSrc = this.SRC.pValue;
                        this.pDst = this.DST.pValue;

                        // __cb runs later on the service thread.
                        ServiceThread.AnnounceService(this);
                    }
                    else
                    {
                        this.ERROR_ID = ErrorValues.ONEINST;
                        this.ERROR = true;
                        this.DONE = true;
                    }
                }
            }

            if (this.REQ
            && ((this.pSrc != this.SRC.pValue) || (this.pDst != this.DST.pValue)))
            {
                if (this.ERROR_ID == ErrorValues.PACK_OK)
                {
                    this.ERROR_ID = ErrorValues.ONEINST;
                    this.ERROR = true;
                }

            }

            // tempError is written in __cb before DONE, so here it holds this job's result.
            if (this.REQ && this.DONE && (this.ERROR_ID == ErrorValues.PACK_OK))
            {
                this.ERROR_ID = tempError;
                this.ERROR = (this.ERROR_ID == ErrorValues.PACK_OK) ? (false) : (true);
            }
        }

        /// <summary>
        /// The announced work, run on the service thread: the buffer after the header of SRC is
        /// unpacked into DST, and the result reaches the outputs on the next cycles.
        /// </summary>
        public override unsafe void __cb()
        {
            // The header is read in place from the start of SRC.
            PackStru* pHead = (PackStru*)this.unPackInst.pvPackedData.pValue;
            this.unPackInst.err = ErrorValues.PACK_OK;

            // Only a header as PACK writes it, whose data lies within SRC, is unpacked.
            if (this.unPackInst.pvPackedData.nLength < sizeof(PackStru)
            || pHead->usVer != Version.firstVer
            || pHead->ulDataSize > this.unPackInst.pvPackedData.nLength - sizeof(PackStru))
            {
                // Example: with 14 bytes of SRC, a header giving ulDataSize 6 passes (6 <= 14 -
                // 8), while 7 fails here.
                this.unPackInst.err = ErrorValues.FORMATERR;
            }
            else
            {
                // The header's checksum and data size let UnPackData check that DST's type matches
                // before anything is written to DST.
                this.UnPackData((byte*)(pHead + 1), (byte*)this.unPackInst.pvData.pValue, pHead->usTypeCRC, pHead->ulDataSize);
            }

            // Set before DONE so __Process sees this job's result.
            this.tempError = this.unPackInst.err;
            this.unPackInst.inUse = false;
            this.BUSY = false;
            this.DONE = true;
        }

        /// <summary>
        /// Makes two passes over DST's type. The first only computes the type-code checksum and
        /// advances pPackD by the packed size. Only if both match the header does the second pass,
        /// with the pointers reset, copy the packed values into DST. Returns the checksum on
        /// success, otherwise 0.
        /// </summary>
        unsafe ushort UnPackData(
            byte* pPackedData,
            byte* pData,
            UInt16 crcOfBuffer,
            UInt32 sizeOfBuffer)
        {
            bool isElementary;
            ElemType memberType;
            ushort crcInStrut = 0;
            ushort crcRet = 0;
            int sizeOfType;

            this.unPackInst.pPackD = pPackedData;
            this.unPackInst.pData = pData;

            memberType = (ElemType)Eclr.TypeInfo.GetType(this.unPackInst.pvData.pRuntimeTypeHandle);

            // A top-level type that checkType rejects stops here with TYPEERR, before either pass
            // runs.
            if (this.unPackInst.checkType(memberType, out sizeOfType, out isElementary))
            {
                ushort crcCalculated = this.unPackInst.getCRCAndCopy(
                    this.unPackInst.pvData.pRuntimeTypeHandle,
                    ref crcInStrut,
                    Jobs.FUNPACK | Jobs.CRC16
                    );

                // The first pass moved pPackD by the packed size of DST, which must be the
                // header's data size, so the copy pass reads nothing beyond it.
                if (crcCalculated == crcOfBuffer
                && this.unPackInst.pPackD - pPackedData == sizeOfBuffer)
                {
                    crcRet = crcCalculated;
                    // Both pointers go back to the starts, because the first pass moved them to
                    // the end.
                    unPackInst.pPackD = pPackedData;
                    unPackInst.pData = pData;
                    // crcInStrut is passed again, but COPY without CRC16 leaves it unchanged.
                    this.unPackInst.getCRCAndCopy(
                        this.unPackInst.pvData.pRuntimeTypeHandle,
                        ref crcInStrut,
                        Jobs.FUNPACK | Jobs.COPY
                        );
                }
                else
                {
                    // A checksum or size mismatch means the packed buffer was built from a
                    // different type layout than DST. Nothing is copied in that case, and crcRet
                    // stays 0.
                    this.unPackInst.err = ErrorValues.NOTKONGRUENT;
                }
            }
            else
            {
                this.unPackInst.err = ErrorValues.TYPEERR;
            }

            return crcRet;
        }
    }

    /// <summary>
    /// Header that PACK writes at the start of DST and UNPACK reads from SRC. A 2-byte Version, a
    /// 2-byte checksum and a 4-byte size give a sizeof of 8, so packed data starts at byte 8.
    /// </summary>
    public struct PackStru
    {
        public Version usVer;
        /// <summary>
        /// Checksum of the element type codes, not of the data.
        /// </summary>
        public ushort usTypeCRC;
        /// <summary>
        /// Number of packed data bytes following the header.
        /// </summary>
        public UInt32 ulDataSize;
    }

    /// <summary>
    /// Host byte order for CRC16; ETYPEUNDEF is the zero default of the static field, meaning not
    /// yet detected.
    /// </summary>
    enum eType
    {
        ETYPEUNDEF = 0,
        ELITTLE = 1,
        EBIG = 2
    }

    /// <summary>
    /// ELITTLE and EBIG are the byte orders copyBuffer chooses between; MAXNEST caps the walk's
    /// nesting depth.
    /// </summary>
    public enum HelperEnums : ushort
    {
        INVALID = 0,
        ELITTLE,
        EBIG,
        MAXNEST = 12
    }

    /// <summary>
    /// Type codes cast from Eclr.TypeInfo.GetType. From Bool = 2 the elementary codes count up by
    /// one to Real64 = 13. The byte fed into the checksum is one of the unsigned codes Uint8 5,
    /// Uint16 7, Uint32 9 or Uint64 11.
    /// </summary>
    public enum ElemType : ushort
    {
        End = 0, 
        Bool = 2,
        Char,
        Int8,
        Uint8,
        Int16,
        Uint16,
        Int32,
        Uint32,
        Int64,
        Uint64,
        Real32,
        Real64,
        /// <summary>
        /// Alias equal to Uint64, value 11.
        /// </summary>
        Elementary = Uint64,  
        /// <summary>
        /// Value 17; the only non-elementary code checkType accepts.
        /// </summary>
        ValueType = End + 17,
        MaxRange = 255
    };

    /// <summary>
    /// Values reported through ERROR_ID, which is declared as UINT.
    /// </summary>
    public enum ErrorValues : ushort
    {
        PACK_OK = 0,
        PBUFF2SMALL = 0x0002,
        ONEINST = 0x0003,
        NOTKONGRUENT = 0x0004,   
        FORMATERR = 0x0006,   
        TYPEERR = 0x0007,   
        MAXNESTING = 0x0008,
        ILLEGAL_SRC = 1000,
        INTERN = 1001,
        NOTIMPLEMENTED = 1002
    };

    public enum Version : ushort
    {
        /// <summary>
        /// PACK writes this into the header of a successful pack, and UNPACK rejects any other
        /// value with FORMATERR.
        /// </summary>
        firstVer = 2
    }

    /// <summary>
    /// Bit flags combined with |. FPACK and FUNPACK select the direction and must not be combined;
    /// COPY and CRC16 select the work done per element.
    /// </summary>
    public enum Jobs : ushort
    {
        FINVALID = 0x0,
        FPACK = 0x1,
        FUNPACK = 0x2,
        COPY = 0x4,
        CRC16 = 0x8
    }
}
