/*
 * Compares one satellite's measurement from two receivers at the level of its signal blocks;
 * either side may be missing. The constructor copies each side's blocks and sorts both copies with
 * BlockSorter, by frequency and then by track type. SNRComparison reads the L1 and L2 SNRs for the
 * comparison signals into an SNRCompare. ToString writes a side-by-side row for the satellite and,
 * when both sides exist, one row per block, using BlockCompareData for each block pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brimeto.LORVAREL.GNSS
{
	public class MeasurementCompareData
	{
        #region fields
		/// <summary>
		/// Reference side: SNRComparison takes the satellite type, ID and elevation from it and
		/// stores its SNRs in the Reference fields.
		/// </summary>
		private Measurement m_Measurement1;
		// maybe null if a match is not found on MeasurementSet2 for Measurement1's sv/epoch
		private Measurement m_Measurement2;

		/// <summary>
		/// Sorted copies of each side's blocks; a side whose measurement is null stays empty.
		/// </summary>
		private List<Block> m_Left;
		private List<Block> m_Right;
        #endregion
        #region instance methods
		public MeasurementCompareData(Measurement m1, Measurement m2)
		{
                m_Measurement1 = m1;
                m_Measurement2 = m2;

                m_Left = new List<Block>();
                m_Right = new List<Block>();

                if (m_Measurement1 != null)
                {
                    m_Left.AddRange(m_Measurement1.Blocks);
                }
                if (m_Measurement2 != null)
                {
                    m_Right.AddRange(m_Measurement2.Blocks);
                }

                // Sorting puts both lists in the same order, which the merge walk in ToString
                // requires.
                m_Left.Sort(new BlockSorter());
                m_Right.Sort(new BlockSorter());
        }
        /// <summary>
        /// Adds at most one SNRCompare to snrCompare, and nothing when either measurement is
        /// missing; the four variances are copied onto the entry as given.
        /// </summary>
        public void SNRComparison(List<SNRCompare> snrCompare, float PlusL1Var, float MinusL1Var, float PlusL2Var, float MinusL2Var)
        {
	        // if either measurements are missing, skip it
	        if (m_Measurement1 != null && m_Measurement2 != null)
	        {
		        SNRCompare snrC = new SNRCompare(m_Measurement1.SVType, m_Measurement1.SVID);
		        snrC.Elevation = m_Measurement1.Elevation;
                snrC.PlusL1SNRVariance = PlusL1Var;
                snrC.MinusL1SNRVariance = MinusL1Var;
                snrC.PlusL2SNRVariance = PlusL2Var;
                snrC.MinusL2SNRVariance = MinusL2Var;

		        // retreive track types for this SV
                GNSS.Signal compareL1Signal = snrC.L1ComparisonSignal;
        		GNSS.Signal compareL2Signal = snrC.L2ComparisonSignal;

		        // find indices of L1 and L2 signals that we want
                int l1l = m_Left.FindIndex(p => p.TrackType == compareL1Signal && p.Type == GNSS.Frequency.L1);
                int l2l = m_Left.FindIndex(p => p.TrackType == compareL2Signal && p.Type == GNSS.Frequency.L2);
                int l1r = m_Right.FindIndex(p => p.TrackType == compareL1Signal && p.Type == GNSS.Frequency.L1);
                int l2r = m_Right.FindIndex(p => p.TrackType == compareL2Signal && p.Type == GNSS.Frequency.L2);

                if (l1l >= 0)
                {
                    snrC.ReferenceL1SNR = m_Left[l1l].SNR;
                }
                if (l2l >= 0)
                {
                    snrC.ReferenceL2SNR = m_Left[l2l].SNR;
                }
                if (l1r >= 0)
                {
                    snrC.TestL1SNR = m_Right[l1r].SNR;
                }
                if (l2r >= 0)
                {
                    snrC.TestL2SNR = m_Right[l2r].SNR;
                }
		        // An entry is kept if any of the four SNRs was found: with only the test L2 block
		        // present, it is still added with the other three SNRs unset.
		        if (l1l >= 0 || l2l >= 0 || l1r >= 0 || l2r >= 0)
		        {
                    snrCompare.Add(snrC);
		        }
	        }
        }
        /// <summary>
        /// The header row shows channel, elevation and azimuth for each side, with ***MISSING*** in
        /// place of an absent side. Its columns are an 18-wide left-aligned label, a 28-wide
        /// right-aligned left side and a 28-wide left-aligned right side.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            if (m_Measurement1 == null)
            {
                string rcv2Msg = string.Format("ch={0} el={1} az={2}", m_Measurement2.SVChannel, m_Measurement2.Elevation, m_Measurement2.Azimuth);
                string hdr = string.Format("{0} {1}:", m_Measurement2.SVType, m_Measurement2.SVID);
                sb.Append(string.Format("  {0, -18}{1, 28} <> {2, -28}\r\n", hdr, "***MISSING***", rcv2Msg));
            }
            else if (m_Measurement2 == null)
            {
                string rcv1Msg = string.Format("ch={0} el={1} az={2}", m_Measurement1.SVChannel, m_Measurement1.Elevation, m_Measurement1.Azimuth);
                string hdr = string.Format("{0} {1}:", m_Measurement1.SVType, m_Measurement1.SVID);
                sb.Append(string.Format("  {0, -18}{1, 28} <> {2, -28}\r\n", hdr, rcv1Msg, "***MISSING***"));
            }
            else
            {
                string rcv1Msg = string.Format("ch={0} el={1} az={2}", m_Measurement1.SVChannel, m_Measurement1.Elevation, m_Measurement1.Azimuth);
                string rcv2Msg = string.Format("ch={0} el={1} az={2}", m_Measurement2.SVChannel, m_Measurement2.Elevation, m_Measurement2.Azimuth);
                string hdr = string.Format("{0} {1}:", m_Measurement1.SVType, m_Measurement1.SVID);
                sb.Append(string.Format("  {0, -18}{1, 28} <> {2, -28}\r\n", hdr, rcv1Msg, rcv2Msg));
            }

            // Block rows are written only when both measurements exist, so a one-sided satellite
            // gets just its header row and the closing blank line.
            if (m_Measurement1 != null && m_Measurement2 != null)
            {
                int l = 0;
                int r = 0;

                BlockSorter bs = new BlockSorter();

                // Merge walk over the two sorted lists: equal keys give a paired row; otherwise
                // the block that sorts first is printed alone and only its index advances. With
                // left keys A, B and right key B, A prints alone on the left, then the two Bs
                // pair.
                while (l < m_Left.Count && r < m_Right.Count)
                {
                    if (bs.Compare(m_Left[l], m_Right[r]) == 0)
                    {
                        BlockCompareData bcd = new BlockCompareData(m_Left[l], m_Right[r]);
                        sb.Append(bcd.ToString());
                        l++;
                        r++;
                    }
                    else if (bs.Compare(m_Left[l], m_Right[r]) < 0)
                    {
                        BlockCompareData bcd = new BlockCompareData(m_Left[l], null);
                        sb.Append(bcd.ToString());
                        l++;
                    }
                    else
                    {
                        BlockCompareData bcd = new BlockCompareData(null, m_Right[r]);
                        sb.Append(bcd.ToString());
                        r++;
                    }
                }
                // Whatever remains on one side after the other runs out has no partner and is
                // printed alone.
                while (l < m_Left.Count)
                {
                    BlockCompareData bcd = new BlockCompareData(m_Left[l], null);
                    sb.Append(bcd.ToString());
                    l++;
                }
                while (r < m_Right.Count)
                {
                    BlockCompareData bcd = new BlockCompareData(null, m_Right[r]);
                    sb.Append(bcd.ToString());
                    r++;
                }
            }

            sb.Append("\r\n");

            return sb.ToString();
        }
        #endregion
        #region nested class types
        private class BlockSorter : IComparer<Block>
		{
            #region instance methods
			/// <summary>
			/// Orders blocks by Type, then TrackType, using the difference of the enum values, so a
			/// zero result means the same frequency and track type.
			/// </summary>
			public int Compare(Block b1, Block b2)
			{
				if (b1.Type == b2.Type)
                {
					return (b1.TrackType - b2.TrackType);
                }
				return (b1.Type - b2.Type);
			}
			#endregion
        }
        #endregion
    }

    /// <summary>
    /// Formats one block row, indented deeper than the satellite row, with SNR and pseudorange for
    /// each side and ***MISSING*** for a null block.
    /// </summary>
    public class BlockCompareData
    {
        #region fields
        private Block m_Block1;
        private Block m_Block2;
        #endregion
        #region instance methods
        public BlockCompareData(Block b1, Block b2)
        {
            m_Block1 = b1;
            m_Block2 = b2;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (m_Block1 == null)
            {
                string rcv2Msg = string.Format("SNR={0} pr={1}", m_Block2.SNR, m_Block2.Pseudorange);
                string hdr = string.Format("{0} {1}:", m_Block2.Type, m_Block2.TrackType);
                sb.Append(string.Format("    {0, -16}{1, 28} <> {2, -28}\r\n", hdr, "***MISSING***", rcv2Msg));
            }
            else if (m_Block2 == null)
            {
                string rcv1Msg = string.Format("SNR={0} pr={1}", m_Block1.SNR, m_Block1.Pseudorange);
                string hdr = string.Format("{0} {1}:", m_Block1.Type, m_Block1.TrackType);
                sb.Append(string.Format("    {0, -16}{1, 28} <> {2, -28}\r\n", hdr, rcv1Msg, "***MISSING***"));
            }
            else
            {
                string rcv1Msg = string.Format("SNR={0} pr={1}", m_Block1.SNR, m_Block1.Pseudorange);
                string rcv2Msg = string.Format("SNR={0} pr={1}", m_Block2.SNR, m_Block2.Pseudorange);
                // The label comes from the second block; blocks are paired only when BlockSorter
                // returns zero, so both share Type and TrackType.
                string hdr = string.Format("{0} {1}:", m_Block2.Type, m_Block2.TrackType);
                sb.Append(string.Format("    {0, -16}{1, 28} <> {2, -28}\r\n", hdr, rcv1Msg, rcv2Msg));
            }
            return sb.ToString();
        }
        #endregion
    }
}
