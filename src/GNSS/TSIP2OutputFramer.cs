/*
 * Frames TSIP2 packets using the STIM framer's buffers and Write. Unlike that framer, it sends the
 * sub ID unchanged and puts the high six-bit part of the length and checksum before the low part.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class TSIP2OutputFramer : STIMOutputFramer
    {
        public TSIP2OutputFramer()
          : base()
        {
            Endianize = BitConverter.IsLittleEndian;
        }

        public override bool PrepareForTransmission(byte packetId, byte subId)
        {
            if (packetId == TSIP2.STX)
            {
                return false;
            }
            int chkSum = 0;
            Header[0] = TSIP2.STX;
            chkSum += Header[1] = packetId;
            chkSum += Header[2] = subId;
            // A Size of 100 (0x64) gives 0x02 then 0x48. Only the low 12 bits of Size fit.
            chkSum += Header[3] = SecondSixBits(Size);
            chkSum += Header[4] = FirstSixBits(Size);
            for (int i = 0; i < Size; ++i)
            {
                chkSum += Data[i];
            }
            chkSum %= 4096;
            // High part first: a checksum of 0x123 gives 0x08 then 0x46.
            Footer[0] = SecondSixBits(chkSum);
            Footer[1] = FirstSixBits(chkSum);
            Footer[2] = TSIP2.STX;
            Footer[3] = TSIP2.ETX;
            return true;
        }
    }
}
