/*
 * Decodes the per-epoch header that precedes the satellite measurements in both protocols: week,
 * receiver time, clock offset, satellite count and flags. MeasurementSet decodes it first, and the
 * NumberSVs it reads sets how many measurements the DCOL path then decodes.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    [Serializable]
    public class EpochHeader : MultiProtocolDecodeable
    {
        public ushort WeekNumber { get; private set; }
        public double ReceiverTime { get; private set; }
        public float ClockOffset { get; private set; }
        public byte NumberSVs { get; private set; }
        public byte Flags { get; private set; }
        public byte FlagsEx { get; private set; }
        public float GPSGLONASSTimeOffset { get; private set; }
        public byte RAIMInfo { get; private set; }

        public override bool DecodeFromTSIP2(TSIP2Data data)
        {
            WeekNumber = data.GetWord();
            // The receiver time width follows the global flag that TSIP2Controller sets from the
            // firmware version: a 4-byte uint on newer firmware, an 8-byte double otherwise.
            // Reading the wrong width shifts every later field.
            ReceiverTime = Defines.IsPostReceiverTimeProtocolChanges ? data.GetUint() : data.GetDouble();
            ClockOffset = data.GetFloat();
            NumberSVs = data.GetByte();
            data.GetByte(); // NumberSVsM
            Flags = data.GetByte();
            // Optional fields are read in this fixed order, each only when its flag bit is set. A
            // field whose bit is clear keeps its prior value, which is zero on a fresh instance.
            if (GNSS.FlagTest(Flags, TSIP2.AnotherFlagsFollows))
            {
                FlagsEx = data.GetByte();
            }
            if (GNSS.FlagTest(Flags, 0x02))
            {
                GPSGLONASSTimeOffset = data.GetFloat();
            }
            if (GNSS.FlagTest(Flags, 0x10))
            {
                RAIMInfo = data.GetByte();
            }
            return true;
        }

        public override bool DecodeFromDCOL(DCOLData data)
        {
            data.GetByte(); // Constellation Type
            WeekNumber = data.GetWord();
            ReceiverTime = data.GetUint();
            // Stored as the raw 3-byte count, not yet scaled to seconds.
            ClockOffset = data.GetInteger3(); // integer3 * 3.125E-11 = sec
            NumberSVs = data.GetByte();
            Flags = data.GetByte();
            if (GNSS.FlagTest(Flags, DCOL.EpochFlagsTimeOffsetPresent)) // If Bit 1 [0x0002] clear, this field shall be zero.
            {
                // 3 Byte integer. Multiply by 3.125E-11 to get sec. 
                GPSGLONASSTimeOffset = data.GetInteger3();
            }
            if (GNSS.FlagTest(Flags, DCOL.EpochFlagsRAIMInfoPresent))
            {
                RAIMInfo = data.GetByte();
            }
            return true;
        }

        public override string ToString()
        {
            TabHelper th = TabHelper.Instance;
            return string.Format("{3}Epoch {1}: wn={0} SVs={2}\r\n", WeekNumber, ReceiverTime, NumberSVs, th.TabString());
        }
    }
}
