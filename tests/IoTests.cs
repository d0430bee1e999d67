/*
 * Drives the I/O blocks in the example host, chaining instances through outputs such as @1.NDR,
 * and checks the words and bytes written into RD_1, STATUS and ADD_ERROR. Inputs carry a type, so
 * one block is tried with WORD arrays, BYTE arrays and a DINT that is no array.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class IoTests
    {
        [Fact]
        public void AxControl_AnswersWordAndByteCommandsWithTheirConfirmation_AndRefusesAnSd1ThatIsNoArray()
        {
            // The confirmation is the command with its top bit set: 16#0701 comes back as 16#8701
            // = 34561, and in byte form the leading 16#07 becomes 16#87; the other sent values
            // follow and the rest of RD_1 is zero.
            string[] lines = Run.Host("--cycles", "300",
                "AX_CONTROL", "REQ=TRUE", "SD_1=WORD[6]:16#0701,2,16#1234,16#5678", "RD_1=WORD[6]",
                "AX_CONTROL", "REQ=@1.NDR", "SD_1=BYTE[6]:7,2,0,1,16#AB,16#CD", "RD_1=BYTE[8]",
                "AX_CONTROL", "REQ=@2.NDR", "SD_1=WORD[2]:16#0701,0", "RD_1=WORD[4]",
                "AX_CONTROL", "REQ=@3.NDR", "SD_1=DINT", "RD_1=WORD[4]");
            Assert.Equal("[34561, 2, 4660, 22136, 0, 0]", Run.Last(Run.Of(lines, 1), "RD_1"));
            Assert.Equal("[87 02 00 01 AB CD 00 00]", Run.Last(Run.Of(lines, 2), "RD_1"));
            // The third request sends only two words, yet its four-word RD_1 holds the same
            // confirmation as the first.
            Assert.Equal("[34561, 2, 4660, 22136]", Run.Last(Run.Of(lines, 3), "RD_1"));
            Assert.Equal(("TRUE", "2314"), (Run.Last(Run.Of(lines, 4), "ERROR"), Run.Last(Run.Of(lines, 4), "STATUS")));
        }

        [Fact]
        public void PdiWriteThenRead_GivesTheBytesBack_AndAnUnknownObjectGivesTheDeviceCodes()
        {
            string[] lines = Run.Host("--cycles", "300",
                "PDI_WRITE", "REQ=TRUE", "SLOT=3", "INDEX=16#80", "SUBINDEX=1", "DATA_CNT=3", "SD_1=BYTE[8]:1,2,3", "STATUS=WORD[2]",
                "PDI_READ", "REQ=@1.DONE", "SLOT=3", "INDEX=16#80", "SUBINDEX=1", "RD_1=BYTE[4]", "STATUS=WORD[2]",
                "PDI_READ", "REQ=@2.NDR", "SLOT=3", "INDEX=16#81", "RD_1=BYTE[4]", "STATUS=WORD[2]");
            Assert.Equal("[01 02 03 00]", Run.Last(Run.Of(lines, 2), "RD_1"));
            Assert.Contains("3", Run.Values(Run.Of(lines, 2), "DATA_CNT"));
            // Index 16#81 was never written and gives ERROR with STATUS [1543, 0], the same words
            // PCP_READ gives below for an unknown object.
            Assert.Equal(("TRUE", "[1543, 0]"), (Run.Last(Run.Of(lines, 3), "ERROR"), Run.Last(Run.Of(lines, 3), "STATUS")));
        }

        [Fact]
        public void PcpConnect_OpensAnOfferedReference_AbortsItWhenEnCFalls_AndReportsOneNotOffered()
        {
            // Instance 2 opens CR3 while instance 1's NDR is TRUE, 3 opens CR2 on a steady EN_C, 4
            // asks for CR9, which is not offered, and 5 follows instance 1 with an invalid
            // partner.
            string[] lines = Run.Host("--cycles", "150",
                "AX_CONTROL", "REQ=TRUE", "SD_1=WORD[2]:1,0", "RD_1=WORD[4]",
                "PCP_CONNECT", "EN_C=@1.NDR", "PARTNER=STRING[8]:CR3", "ADD_ERROR=WORD[7]",
                "PCP_CONNECT", "EN_C=TRUE", "PARTNER=STRING[8]:CR2", "ADD_ERROR=WORD[7]",
                "PCP_CONNECT", "EN_C=TRUE", "PARTNER=STRING[8]:CR9", "ADD_ERROR=WORD[7]",
                "PCP_CONNECT", "EN_C=@1.NDR", "PARTNER=STRING[8]:XX", "ADD_ERROR=WORD[7]",
                "PCP_READ", "ID=3", "VAR_1=WORD[2]", "RD_1=BYTE[2]", "ADD_ERROR=WORD[2]");
            // CR3 opens as ID 3 while EN_C is TRUE and falls back to ID 0, VALID FALSE, when EN_C
            // falls.
            Assert.Equal(new[] { "FALSE", "TRUE", "FALSE" }, Run.Values(Run.Of(lines, 2), "VALID"));
            Assert.Equal(new[] { "0", "3", "0" }, Run.Values(Run.Of(lines, 2), "ID"));
            Assert.Equal(("TRUE", "2"), (Run.Last(Run.Of(lines, 3), "VALID"), Run.Last(Run.Of(lines, 3), "ID")));
            Assert.Equal(("TRUE", "[18573, 1, 0, 0, 0, 0, 0]"), (Run.Last(Run.Of(lines, 4), "ERROR"), Run.Last(Run.Of(lines, 4), "ADD_ERROR")));
            Assert.Equal(new[] { "FALSE", "TRUE" }, Run.Values(Run.Of(lines, 5), "ERROR")); // the abort's invalid PARTNER too
            lines = Run.Host("--cycles", "150", "PCP_READ", "REQ=TRUE", "ID=3", "VAR_1=WORD[2]", "RD_1=BYTE[2]", "ADD_ERROR=WORD[2]");
            // A read on ID 3 in this run gives [18573, 2]: the first word as for CR9, the second 2
            // instead of 1.
            Assert.Equal("[18573, 2]", Run.Last(lines, "ADD_ERROR"));
        }

        [Fact]
        public void PcpWriteThenRead_OnAnOpenReference_GivesTheDataBack_AndAnUnknownObjectAnError()
        {
            // The write goes to object 16#5FFF, subindex 1, on the reference instance 1 opened;
            // then reads into six bytes, into two words, and from subindex 2.
            string[] lines = Run.Host("--cycles", "300",
                "PCP_CONNECT", "EN_C=TRUE", "PARTNER=STRING[8]:CR2", "ADD_ERROR=WORD[7]",
                "PCP_WRITE", "REQ=@1.VALID", "ID=@1.ID", "DATA_CNT=4", "VAR_1=WORD[2]:16#5FFF,1", "SD_1=BYTE[4]:16#DE,16#AD,16#BE,16#EF", "ADD_ERROR=WORD[2]",
                "PCP_READ", "REQ=@2.DONE", "ID=@1.ID", "VAR_1=WORD[2]:16#5FFF,1", "RD_1=BYTE[6]", "ADD_ERROR=WORD[2]",
                "PCP_READ", "REQ=@3.NDR", "ID=@1.ID", "VAR_1=WORD[2]:16#5FFF,1", "RD_1=WORD[2]", "ADD_ERROR=WORD[2]",
                "PCP_READ", "REQ=@4.NDR", "ID=@1.ID", "VAR_1=WORD[2]:16#5FFF,2", "RD_1=BYTE[6]", "ADD_ERROR=WORD[2]");
            Assert.Equal(("4", "[DE AD BE EF 00 00]"), (Run.Last(Run.Of(lines, 3), "DATA_CNT"), Run.Last(Run.Of(lines, 3), "RD_1")));
            // DE AD becomes 16#DEAD = 57005 and BE EF 16#BEEF = 48879, the first byte of each pair
            // taken as the high one.
            Assert.Equal("[57005, 48879]", Run.Last(Run.Of(lines, 4), "RD_1")); // four bytes fill two words
            Assert.Equal(("TRUE", "[1543, 0]"), (Run.Last(Run.Of(lines, 5), "ERROR"), Run.Last(Run.Of(lines, 5), "ADD_ERROR")));
        }

        [Fact]
        public void IbControlNext_AnswersACommandWithItsConfirmation_AndADwordAddErrorTakesTheErrorCode()
        {
            string[] lines = Run.Host("--cycles", "300",
                "IB_CONTROL_NEXT", "REQ=TRUE", "SD_1=BYTE[8]:7,16,0,1,0,16#42", "RD_1=BYTE[8]", "ADD_ERROR=WORD[2]",
                "IB_CONTROL_NEXT", "REQ=@1.NDR", "SD_1=WORD[8]:16#0710,0", "RD_1=WORD[8]", "ADD_ERROR=WORD[2]",
                "IB_CONTROL_NEXT", "REQ=@2.NDR", "SD_1=WORD[2]:16#8710,0", "RD_1=WORD[8]", "ADD_ERROR=DWORD",
                "IB_CONTROL_NEXT", "REQ=@3.ERROR", "SD_1=DINT", "RD_1=WORD[8]", "ADD_ERROR=DWORD");
            // As with AX_CONTROL the reply sets the command's top bit: bytes 07 10 come back as 87
            // 10, and the word 16#0710 as 16#8710 = 34576.
            Assert.Equal("[87 10 00 01 00 42 00 00]", Run.Last(Run.Of(lines, 1), "RD_1"));
            Assert.Equal("[34576, 1, 66, 0, 0, 0, 0, 0]", Run.Last(Run.Of(lines, 2), "RD_1"));
            // A command whose top bit is already set, 16#8710, is refused; with ADD_ERROR declared
            // a DWORD the code arrives as that one value.
            Assert.Equal(("TRUE", "2561"), (Run.Last(Run.Of(lines, 3), "ERROR"), Run.Last(Run.Of(lines, 3), "ADD_ERROR")));
            // The fourth instance starts on the third one's ERROR; its DINT SD_1 gives another
            // code in the DWORD.
            Assert.Equal("657811", Run.Last(Run.Of(lines, 4), "ADD_ERROR"));
        }
    }
}
