/*
 * Round-trips values through PACK and UNPACK, which move a variable behind an Any to and from a
 * byte buffer: an 8-byte header of version, CRC and data size, then the members without padding.
 * Blocks are cycled with a bounded wait, and a mismatch in version, layout or size shows as
 * ERROR_ID while the target stays untouched.
 */
using System;
using System.Iec61131Lib;
using System.Threading;
using PACK_FBs;
using Xunit;

namespace Tests
{
    public unsafe class PackTests
    {
        /// <summary>
        /// In C# layout this struct takes 12 bytes with padding, packed it takes 7 (2 + 4 + 1);
        /// INT_INT_BYTE has other widths and NESTED holds a structure inside one.
        /// </summary>
        public struct INT_REAL_BYTE { public short I; public float R; public byte B; }
        public struct INT_INT_BYTE { public short I; public short J; public byte B; }
        public struct NESTED { public byte A; public INT_REAL_BYTE In; }

        private static Any AnyOf<T>(T* p) where T : unmanaged
        {
            // nLength is sizeof(T) with padding included, 12 for INT_REAL_BYTE.
            return new Any { pValue = p, pRuntimeTypeHandle = Eclr.TypeInfo.GetHandleFromType(typeof(T)), nLength = (uint)sizeof(T) };
        }

        /// <summary>Cycles the block as the runtime does until DONE, then once more to take the result.</summary>
        private static void Cycles(Action process, Func<bool> done)
        {
            // At most 100 cycles 10 ms apart, so a block that never finishes ends the wait after
            // about a second and fails at the asserts instead of hanging.
            for (int i = 0; i < 100 && !done(); i++) { process(); Thread.Sleep(10); }
            process();
        }

        private static PACK Pack<T>(T* src, string dst) where T : unmanaged
        {
            return Pack(AnyOf(src), dst);
        }

        private static PACK Pack(Any src, string dst)
        {
            PACK fb = new PACK { REQ = true, SRC = src, DST = Example.Values.NewAny(dst) };
            fb.__Init();
            Cycles(fb.__Process, () => fb.DONE);
            return fb;
        }

        private static UNPACK Unpack<T>(Any packed, T* dst) where T : unmanaged
        {
            return Unpack(packed, AnyOf(dst));
        }

        private static UNPACK Unpack(Any packed, Any dst)
        {
            UNPACK fb = new UNPACK { REQ = true, SRC = packed, DST = dst };
            fb.__Init();
            Cycles(fb.__Process, () => fb.DONE);
            return fb;
        }

        [Fact]
        public void Pack_WritesHeaderAndPackedMembers_AndFailsOnASmallDst()
        {
            INT_REAL_BYTE src = new INT_REAL_BYTE { I = -2, R = 1.5f, B = 0xAB };
            PACK fb = Pack(&src, "BYTE[64]");
            // version 2, CRC-16/KERMIT of the widths 7 9 5, 7 data bytes, then INT, REAL, BYTE without padding
            Assert.Equal(new byte[] { 2, 0, 0xB0, 0x0C, 7, 0, 0, 0, 0xFE, 0xFF, 0, 0, 0xC0, 0x3F, 0xAB, 0 }, new Span<byte>(fb.DST.pValue, 16).ToArray());
            // CNT 15 is the 8 header bytes plus 2 + 4 + 1 data bytes.
            Assert.Equal((15u, true, false, false), (fb.CNT, fb.DONE, fb.BUSY, fb.ERROR));

            // Twelve bytes are less than the 15 needed, so PACK reports PBUFF2SMALL and a CNT of
            // 0.
            fb = Pack(&src, "BYTE[12]");
            Assert.Equal((ErrorValues.PBUFF2SMALL, true, 0u), (fb.ERROR_ID, fb.ERROR, fb.CNT));
        }

        [Fact]
        public void Unpack_GivesBackTheValues_AndRefusesAnotherLayout()
        {
            INT_REAL_BYTE src = new INT_REAL_BYTE { I = -2, R = 1.5f, B = 0xAB }, dst = default;
            Any packed = Pack(&src, "BYTE[64]").DST;
            UNPACK fb = Unpack(packed, &dst);
            Assert.Equal((src, ErrorValues.PACK_OK, true), (dst, fb.ERROR_ID, fb.DONE));

            INT_INT_BYTE other = default;
            // INT, INT, BYTE differ from the packed layout, so UNPACK refuses with NOTKONGRUENT
            // and other stays all zero.
            fb = Unpack(packed, &other);
            Assert.Equal((ErrorValues.NOTKONGRUENT, true, default(INT_INT_BYTE)), (fb.ERROR_ID, fb.ERROR, other));
        }

        [Fact]
        public void PackUnpack_IecArrayAndString_TravelWhole()
        {
            // CNT: the 8-byte header, then INT[3] as 3 x 2 bytes, STRING[20] as its 4-byte header and 22 character bytes
            foreach ((string type, string value, uint cnt) in new[] { ("INT[3]", "100,-2,300", 14u), ("STRING[20]", "hello", 34u) })
            {
                Any src = Example.Values.NewAny(type + ":" + value), dst = Example.Values.NewAny(type);
                PACK pack = Pack(src, "BYTE[40]");
                UNPACK fb = Unpack(pack.DST, dst);
                Assert.Equal((cnt, ErrorValues.PACK_OK, Example.Values.Format(src)), (pack.CNT, fb.ERROR_ID, Example.Values.Format(dst)));
            }
        }

        [Fact]
        public void Unpack_RefusesAnotherVersionAndADataSizeBeyondSrc()
        {
            // a DINT's header (CRC 0x9DC1, 4 data bytes) with version 9, then with version 2 in a 10-byte SRC
            foreach (string packed in new[] { "BYTE[12]:9,0,193,157,4,0,0,0,120,86,52,18", "BYTE[10]:2,0,193,157,4,0,0,0,120,86" })
            {
                int dst = 0;
                UNPACK fb = Unpack(Example.Values.NewAny(packed), &dst);
                // Both are FORMATERR with dst left 0: the first for version 9, the second because
                // 4 data bytes are announced but only 2 follow the header.
                Assert.Equal((ErrorValues.FORMATERR, true, 0), (fb.ERROR_ID, fb.ERROR, dst));
            }
        }

        [Fact]
        public void Pack_NestedStructure_RepeatedRequestsOnOneInstanceEachSucceed()
        {
            NESTED src = new NESTED { A = 1, In = new INT_REAL_BYTE { I = 2, R = 3, B = 4 } };
            PACK fb = Pack(&src, "BYTE[64]");
            for (int i = 0; i < 13; i++)
            {
                // REQ is dropped for one cycle before each new request; 13 rounds check that one
                // instance keeps succeeding.
                fb.REQ = false;
                fb.__Process();
                fb.REQ = true;
                Cycles(fb.__Process, () => fb.DONE);
                // CNT 16 = 8 + 1 (A) + 2 + 4 + 1, the nested members counted as if inline.
                Assert.Equal((ErrorValues.PACK_OK, 16u), (fb.ERROR_ID, fb.CNT));
            }
            // A = 1, then INT 2 as 02 00, REAL 3.0 as 00 00 40 40 (16#40400000, low byte first)
            // and BYTE 4, with no padding anywhere.
            Assert.Equal(new byte[] { 1, 2, 0, 0, 0, 0x40, 0x40, 4 }, new Span<byte>((byte*)fb.DST.pValue + 8, 8).ToArray());
        }
    }
}
