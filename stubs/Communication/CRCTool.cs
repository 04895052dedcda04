// Stand-in for the outside class Communication.IO.Tools.CRCTool (a CRC helper library that the
// project references but does not ship). Only the members the callers use are here.
// CRC16 is CRC-16/ARC (also called CRC-16/IBM: polynomial 0x8005 reflected, start 0, no final
// xor; check value of "123456789" is 0xBB3D): the callers name only "CRC16", and this is the
// common CRC for that name. CRC32 and CRC_32 are both the usual CRC-32 (check value 0xCBF43926),
// computed by System.IO.Hashing; the lens calibration file is written with one and read with the
// other, so they must agree.
using System;
using System.IO.Hashing;

namespace Communication.IO.Tools
{
    public class CRCTool
    {
        public enum CRCCode { CRC16, CRC32, CRC_32 }

        static readonly ushort[] table16 = new ushort[256];

        static CRCTool()
        {
            for (int i = 0; i < 256; i++)
            {
                ushort c = (ushort)i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? (ushort)((c >> 1) ^ 0xA001) : (ushort)(c >> 1);
                }
                table16[i] = c;
            }
        }

        CRCCode code_ = CRCCode.CRC16;

        public void Init(CRCCode code)
        {
            code_ = code;
        }

        /// <summary>CRC16 of count bytes from offset, whatever Init chose.</summary>
        public ushort crctable16(byte[] data, int offset, int count)
        {
            ushort crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                crc = (ushort)((crc >> 8) ^ table16[(crc ^ data[i]) & 0xFF]);
            }
            return crc;
        }

        /// <summary>The CRC that Init chose, of the whole array.</summary>
        public ulong crctablefast(byte[] data)
        {
            return crctablefast(data, 0, data.Length);
        }

        /// <summary>The CRC that Init chose, of count bytes from offset.</summary>
        public ulong crctablefast(byte[] data, int offset, int count)
        {
            if (code_ == CRCCode.CRC16)
            {
                return crctable16(data, offset, count);
            }
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, count));
        }
    }
}
