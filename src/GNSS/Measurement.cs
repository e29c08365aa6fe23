/*
 * Decodes one satellite's measurement: identity, channel, elevation, azimuth and flags, then a
 * count-driven list of per-signal blocks decoded in sequence from the same data. The DCOL path
 * rebuilds absolute pseudoranges from the differential ones the blocks carry. The filter methods
 * prune blocks by frequency and SNR.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Brimeto.LORVAREL.GNSS
{
    [Serializable]
    public class Measurement : MultiProtocolDecodeable
    {
        /// <summary>
        /// Public and mutable; the SNR filters remove entries in place.
        /// </summary>
        public List<Block> Blocks;
        public byte SVID { get; private set; }
        public GNSS.System SVType { get; private set; }
        public byte AntennaNumber { get; private set; }
        public byte SVChannel { get; private set; }
        public short Elevation { get; private set; }
        public short Azimuth { get; private set; }
        public byte Flags { get; private set; }
        public byte FlagsEx { get; private set; }
        /// <summary>
        /// Holds four zero bytes until a DCOL record with the pseudo IODE flag fills it; the TSIP2
        /// path reads and discards its three bytes.
        /// </summary>
        public byte[] PseudoIODE { get; private set; }

        public Measurement()
        {
            Blocks = new List<Block>();
            PseudoIODE = new byte[4];
        }

        public override bool DecodeFromTSIP2(TSIP2Data data)
        {
            data.GetByte(); // SVIDM
            SVID = data.GetByte();
            SVType = (GNSS.System)data.GetByte();
            SVChannel = data.GetByte();
            byte NumberBlocks = data.GetByte();
            Elevation = data.GetShort();
            Azimuth = data.GetShort();
            Flags = data.GetByte();
            if (GNSS.FlagTest(Flags, TSIP2.AnotherFlagsFollows))
            {
                FlagsEx = data.GetByte();
                if (GNSS.FlagTest(Flags, 0x01))
                {
                    data.GetByte();
                    data.GetByte();
                    data.GetByte();
                    // Don't use for now
                    /*
                    9	U1	Pseudo IODE byte 1
                    10	U1	Pseudo IODE byte 2
                    11	U1	Pseudo IODE byte 3
                    */
                }
            }
            // Blocks are numbered from zero in arrival order, and TSIP2 blocks never mark their
            // pseudorange as differential.
            for (int i = 0; i < NumberBlocks; ++i)
            {
                Block block = new Block(i, SVType);
                block.DecodeFromTSIP2(data);
                Blocks.Add(block);
            }
            return true;
        }

        public override bool DecodeFromDCOL(DCOLData data)
        {
            data.GetByte(); // Header Byte - Should be 64
            SVID = data.GetByte(); // SV ID or Slot Number
            byte constellationAndAntennaNumber = data.GetByte();
            // The low 6 bits give the constellation and the top 2 the antenna, so 0x42 gives
            // system 2 (GLONASS) and antenna 1.
            SVType = (GNSS.System)(constellationAndAntennaNumber & 0x3F);
            AntennaNumber = (byte)(constellationAndAntennaNumber >> 6);
            SVChannel = data.GetByte();
            byte numberBlocks = data.GetByte();
            Elevation = data.GetByte();
            // Azimuth arrives in 2-degree steps, and results of 180 or more are moved down by 360.
            // A raw 100 gives 200 and then -160.
            Azimuth = (short)(data.GetByte() * 2);
            if (Azimuth >= 180)
            {
                Azimuth -= 360;
            }
            Flags = data.GetByte();
            if (GNSS.FlagTest(Flags, DCOL.SVFlagsPseudoIODEPresent))
            {
                data.GetBlock(PseudoIODE, 4);
            }

            for (int i = 0; i < numberBlocks; ++i)
            {
                Block block = new Block(i, SVType);
                block.DecodeFromDCOL(data);
                Blocks.Add(block);
            }
            // Block 0 carries the absolute pseudorange and later blocks carry an offset from it.
            // Adding block 0's value makes them absolute, so an offset of 1.25 on 20000000.5 gives
            // 20000001.75. With no absolute block, the offsets stay as they are.
            Block abs = Blocks.Find(delegate(Block p) { return !p.IsDifferentialPseudorange; });
            if (abs != null)
            {
                foreach (Block block in Blocks)
                {
                    if (block.IsDifferentialPseudorange)
                    {
                        block.AbsolutePseudorange(abs.Pseudorange);
                    }
                }
            }
            return true;
        }

        public void L1SNRMinFilter(float minSNR)
        {
            // Comparisons are strict, so a block at exactly minSNR is kept. TSIP2 blocks with a
            // cycle slip have SNR 0 and are dropped by any positive minimum.
            Blocks.RemoveAll(delegate(Block p) { return (p.Type == GNSS.Frequency.L1 && p.SNR < minSNR); });
        }

        public void L2SNRMinFilter(float minSNR)
        {
            Blocks.RemoveAll(delegate(Block p) { return (p.Type == GNSS.Frequency.L2 && p.SNR < minSNR); });
        }

        public void L1SNRMaxFilter(float maxSNR)
        {
            Blocks.RemoveAll(delegate(Block p) { return (p.Type == GNSS.Frequency.L1 && p.SNR > maxSNR); });
        }

        public void L2SNRMaxFilter(float maxSNR)
        {
            Blocks.RemoveAll(delegate(Block p) { return (p.Type == GNSS.Frequency.L2 && p.SNR > maxSNR); });
        }

        public override string ToString()
        {
            // Blocks are written between Inc and Dec on the shared TabHelper, one indent deeper
            // than this line, so the two calls must stay paired.
            TabHelper th = TabHelper.Instance;
            StringBuilder sb = new StringBuilder(string.Format("{5}{1} {0}: ch={2} el={3} az={4}\r\n", SVID, SVType, SVChannel, Elevation, Azimuth, th.TabString()));
            th.Inc();
            foreach (Block block in Blocks)
            {
                sb.Append(block.ToString());
            }
            th.Dec();
            return sb.ToString();
        }
    }
}
