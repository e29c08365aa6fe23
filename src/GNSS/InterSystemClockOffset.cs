/*
 * Holds the DCOL inter-system clock offset section as raw bytes; the TSIP2 path reads nothing.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    [Serializable]
    public class InterSystemClockOffset : MultiProtocolDecodeable
    {
        public byte[] Data { get; private set; }

        public override bool DecodeFromTSIP2(TSIP2Data data)
        {
            return true;
        }

        public override bool DecodeFromDCOL(DCOLData data)
        {
            // A mode byte of 5 reads the next 4 bytes into Data.
            byte ModeByte = data.GetByte();
            Data = new byte[ModeByte - 1];
            data.GetBlock(Data, ModeByte - 1);
            return true;
        }
    }
}
