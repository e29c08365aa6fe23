/*
 * Totals and counts SNR values in a measurement set for four fixed combinations of system,
 * frequency and signal. Each property call rescans every measurement, and a mean is the total
 * divided by the matching count.
 */
using System;


namespace Brimeto.LORVAREL.GNSS
{
	public class SNRTotaller
	{
		private MeasurementSet m_MeasurementSet;

		public SNRTotaller(MeasurementSet ms)
		{
			m_MeasurementSet = ms;
		}

		public float GPS_L1_CA_SNRTotal
		{
			get { return SNRTotal(GNSS.System.GPS, GNSS.Frequency.L1, GNSS.Signal.CA); }
		}

		public float GPS_L2_ECC_SNRTotal
		{
			get { return SNRTotal(GNSS.System.GPS, GNSS.Frequency.L2, GNSS.Signal.E); }
		}

		public float Glonass_L1_CA_SNRTotal
		{
			get { return SNRTotal(GNSS.System.GLONASS, GNSS.Frequency.L1, GNSS.Signal.CA); }
		}

		public float Glonass_L2_CA_SNRTotal
		{
			get { return SNRTotal(GNSS.System.GLONASS, GNSS.Frequency.L2, GNSS.Signal.CA); }
		}

		public int GPS_L1_CA_SNRCount
		{
			get { return SNRCount(GNSS.System.GPS, GNSS.Frequency.L1, GNSS.Signal.CA); }
		}

		public int GPS_L2_ECC_SNRCount
		{
			get { return SNRCount(GNSS.System.GPS, GNSS.Frequency.L2, GNSS.Signal.E); }
		}

		public int Glonass_L1_CA_SNRCount
		{
			get { return SNRCount(GNSS.System.GLONASS, GNSS.Frequency.L1, GNSS.Signal.CA); }
		}

		public int Glonass_L2_CA_SNRCount
		{
			get { return SNRCount(GNSS.System.GLONASS, GNSS.Frequency.L2, GNSS.Signal.CA); }
		}


		/// <summary>
		/// Each measurement of the system adds the SNR of its first block matching both frequency
		/// and signal; later matching blocks in that measurement are ignored. For example, two GPS
		/// measurements with L1 CA blocks at 40 and 45 give 85.
		/// </summary>
		private float SNRTotal(GNSS.System system, GNSS.Frequency freq, GNSS.Signal signal)
		{
			float snrTotal = 0;
			foreach (Measurement m in m_MeasurementSet.Measurements)
			{
				if (m.SVType == system)
				{
					Block block = m.Blocks.Find(delegate(Block p) { return (p.Type == freq && p.TrackType == signal); });
					if(block != null)
					{
						snrTotal += block.SNR;
					}
				}
			}
			return snrTotal;
		}

		/// <summary>
		/// Uses the same match as SNRTotal, so the example there gives a count of 2 and a mean of
		/// 42.5. With no match both are 0, which a caller must check before dividing.
		/// </summary>
		private int SNRCount(GNSS.System system, GNSS.Frequency freq, GNSS.Signal signal)
		{
			int snrCount = 0;
			foreach (Measurement m in m_MeasurementSet.Measurements)
			{
				if (m.SVType == system)
				{
					Block block = m.Blocks.Find(delegate(Block p) { return (p.Type == freq && p.TrackType == signal); });
					if (block != null)
					{
						snrCount++;
					}
				}
			}
			return snrCount;
		}
	}
}
