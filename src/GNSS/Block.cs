using System;

namespace Brimeto.LORVAREL.GNSS
{
    /// <summary>
    /// One signal of one satellite. In DCOL, every block except block 0 holds a pseudorange
    /// relative to block 0.
    /// </summary>
    [Serializable]
    public class Block : MultiProtocolDecodeable
    {
        public GNSS.System SVType { get; private set; }

        public int BlockNum { get; private set; }

        public GNSS.Frequency Type { get; private set; }
        public GNSS.Signal TrackType { get; private set; }
        public float SNR { get; private set; }
        public double Pseudorange { get; private set; }
        public double CarrierPhase { get; private set; }
        public byte CycleSlipCount { get; private set; }
        public byte Flags { get; private set; }
        public byte FlagsEx { get; private set; }
        public byte FlagsEx2 { get; private set; }
        public float Doppler { get; private set; }
        public bool IsDifferentialPseudorange { get; private set; }

        public void AbsolutePseudorange(double value)
        {
            IsDifferentialPseudorange = false;
            // Adds the base range, turning a differential value into an absolute one. It must be
            // called at most once per block.
            Pseudorange += value;
        }

        public Block(int blockNum, GNSS.System svType)
        {
            IsDifferentialPseudorange = false;
            BlockNum = blockNum;
            SVType = svType;
        }

        public override bool DecodeFromTSIP2(TSIP2Data data)
        {
            Type = (GNSS.Frequency)data.GetByte();
            TrackType = (GNSS.Signal)data.GetByte();
            SNR = data.GetWord() / 10.0f; // word: 10.0f = db   
            Pseudorange = data.GetDouble();   // double: = seconds
            CarrierPhase = data.GetDouble();
            Doppler = data.GetFloat();
            CycleSlipCount = data.GetByte();
            Flags = data.GetByte();
            // Flag 0x08 zeroes the SNR, so SNR-minimum filters drop these blocks.
            if (GNSS.FlagTest(Flags, TSIP2.BlockCycleSlip))
            {
                SNR = 0.0f;
            }
            FlagsEx = 0x00;
            if (GNSS.FlagTest(Flags, TSIP2.AnotherFlagsFollows))
            {
                FlagsEx = data.GetByte();
            }
            FlagsEx2 = 0x00;
            // FlagsEx2 is present only when FlagsEx itself was present and has its own 0x80 bit
            // set.
            if (GNSS.FlagTest(FlagsEx, TSIP2.AnotherFlagsFollows))
            {
                FlagsEx2 = data.GetByte();
            }
            return true;
        }

        public override bool DecodeFromDCOL(DCOLData data)
        {
            data.GetByte(); // Header Byte - Should always be 64;
            Type = (GNSS.Frequency)data.GetByte();
            TrackType = (GNSS.Signal)data.GetByte();
            SNR = data.GetWord() / 10.0F; // UShort / 10.0 = db

            short IntForDiff = 0;
            if (this.BlockNum != 0)
            {
                IntForDiff = data.GetShort();
                Pseudorange = IntForDiff; // Signed Short = Differential Pseudorange compared to 0th block / 256.0 in meters, SV Time minus Base Station Fractional Time.
                // Scaled in 1/256 units, so a raw value of 512 gives a difference of 2.0.
                Pseudorange = Pseudorange / 256.0;
                IsDifferentialPseudorange = true;
            }
            else
            {
                Pseudorange = data.GetUint(); // 4 Byte. UInteger / 128.0 = SV Time
                if (SVType == GNSS.System.SBAS) // /64 for SBAS, /128 for the rest
                {
                    Pseudorange = Pseudorange / 64.0;
                }
                else
                {
                    Pseudorange = Pseudorange / 128.0;
                }
            }
            // For example, a raw value of 65536 gives 2.0 cycles.
            CarrierPhase = data.GetInteger6() / 32768.0; // Integer6 = L1 Cycles = carrier phase / 32768.0
            CycleSlipCount = data.GetByte(); // Byte = Cycle Slip Count
            Flags = data.GetByte();
            FlagsEx = 0x00;
            if (GNSS.FlagTest(Flags, DCOL.AnotherFlagsFollows)) // If Bit 7 [0x0080] is clear, skip the following byte.
            {
                FlagsEx = data.GetByte(); // Unsigned Byte = Secondary Flag Markers.
            }
            if (GNSS.FlagTest(Flags, DCOL.MeasurementFlagsDopplerPresent))
            {
                // For example, a raw value of 768 gives 3.0.
                Doppler = data.GetInteger3() / 256f; // Integer3 = msec/sec = Doppler
            }
            // Extends the 16-bit differential to 24 bits. The extra byte becomes bits 16–23, and
            // the top byte is 0xFF when its top bit (the sign) is set. A raw value of 0x010000
            // gives 65536/256 = 256.0.
            if (GNSS.FlagTest(FlagsEx, DCOL.MeasurementFlags2RangeDiffOverflowPresent))
            {
                byte[] extended = new byte[4];
                byte[] differentialBytes = BitConverter.GetBytes(IntForDiff);

                extended[0] = differentialBytes[0];
                extended[1] = differentialBytes[1];
                extended[2] = data.GetByte();

                extended[3] = (byte)(((extended[2] & 0x80) > 0) ? 0xFF : 0);

                Pseudorange = BitConverter.ToInt32(extended, 0);
                Pseudorange = Pseudorange / 256.0;
            }
            if (GNSS.FlagTest(FlagsEx, DCOL.MeasurementFlags2PseudorangeOverflow))
            {
                // Applied after any extension above, so the offset is added to the final
                // differential value.
                Pseudorange = 33554431.0 + Pseudorange;
            }
            return true;
        }

        public override string ToString()
        {
            TabHelper th = TabHelper.Instance;
            return string.Format("{7}{0} {1}: SNR={2} pr={3} ph={4} cs={5} dp={6}\r\n", Type, TrackType, SNR, Pseudorange, CarrierPhase, CycleSlipCount, Doppler, th.TabString());
        }
    }
}
