/*
 * Compares two receivers' measurement sets for one epoch, satellite by satellite. The constructor
 * copies and sorts both sets' measurements by system type and satellite ID, then walks them
 * together to build two parallel lists of matched measurements. SNRComparison and the matched
 * counts work from those pairs. ToString walks the full sorted lists again and reports every
 * satellite, matched or not, through MeasurementCompareData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brimeto.LORVAREL.GNSS
{
    public class MeasurementSetCompareData
    {
        #region fields
        private MeasurementSet m_MeasurementSet1;
        private MeasurementSet m_MeasurementSet2;

        /// <summary>
        /// Both sides' measurements sorted by MeasurementSorter; ToString reads these, including
        /// unmatched entries.
        /// </summary>
        private List<Measurement> m_Left;
        private List<Measurement> m_Right;

        /// <summary>
        /// Parallel lists of equal length: index i in each holds the same system type and satellite
        /// ID.
        /// </summary>
        private List<Measurement> m_LeftMatched;
        private List<Measurement> m_RightMatched;
        #endregion
        #region properties
        public double Epoch
        {
            get 
            {
                // Returns 0.0 when the first set is null; otherwise the epoch is the first set's
                // receiver time.
                if (m_MeasurementSet1 == null)
                {
                    return 0.0;
                }
                return m_MeasurementSet1.Header.ReceiverTime;
            }
        }
        #endregion
        #region instance methods
        public MeasurementSetCompareData(MeasurementSet m1, MeasurementSet m2)
        {
	        m_MeasurementSet1 = m1;
	        m_MeasurementSet2 = m2;

	        m_Left = new List<Measurement>();
	        m_Right = new List<Measurement>();
	        m_LeftMatched = new List<Measurement>();
	        m_RightMatched = new List<Measurement>();

            m_Left.AddRange(m_MeasurementSet1.Measurements);
            m_Right.AddRange(m_MeasurementSet2.Measurements);

	        m_Left.Sort(new MeasurementSorter());
	        m_Right.Sort(new MeasurementSorter());

	        int l = 0;
	        int r = 0;

	        MeasurementSorter ms = new MeasurementSorter();
	        // Both lists are sorted by the same key, so one pass finds every match. Left GPS 3, 5
	        // against right GPS 5, 7 skips 3, pairs the two 5s, then stops when the left runs out.
	        // A satellite listed twice on one side pairs only as many times as the other side
	        // lists it.
	        while (l < m_Left.Count && r < m_Right.Count)
	        {
		        if (ms.Compare(m_Left[l], m_Right[r]) == 0)
		        {
			        m_LeftMatched.Add(m_Left[l]);
			        m_RightMatched.Add(m_Right[r]);
			
			        l++;
			        r++;
		        }
		        else if (ms.Compare(m_Left[l], m_Right[r]) < 0)
		        {
			        l++;
		        }
		        else
		        {
			        r++;
		        }
	        }
        }

        /// <summary>
        /// Returns the count of matching GPS meas from m_MeasurementSet1
        /// </summary>
        public int MatchedGPSCount
        {
            get
            {
                Func<Measurement, bool> isGPS = (p) => { return p.SVType == GNSS.System.GPS; };
                // Counts left-hand entries only; the right list gives the same count because each
                // pair shares its system type.
                return m_LeftMatched.Count(isGPS);
            }
        }

        /// <summary>
        /// Returns the count of matching Glonass meas from m_MeasurementSet1
        /// </summary>
        public int MatchedGlonassCount
        {
            get
            {
                Func<Measurement, bool> isGlonass = (p) => { return p.SVType == GNSS.System.GLONASS; };
                return m_LeftMatched.Count(isGlonass);
            }
        }

        /// <summary>
        /// Adds to the list of SNRCompare
        /// Pass variance for each L1 +/-, and each L2 +/-
        /// </summary>
        /// <param name="snrCompare"></param>
        /// <param name="system"></param>
        /// <param name="PlusL1Var"></param>
        /// <param name="MinusL1Var"></param>
        /// <param name="PlusL2Var"></param>
        /// <param name="MinusL2Var"></param>
        public void SNRComparison(List<SNRCompare> snrCompare, GNSS.System system, float PlusL1Var, float MinusL1Var, float PlusL2Var, float MinusL2Var)
        {
            // Relies on the parallel index: for each matched pair of the requested system,
            // MeasurementCompareData adds at most one SNRCompare.
            for (int i = 0; i < m_LeftMatched.Count; ++i)
            {
                if (m_LeftMatched[i].SVType == system)
                {
                    MeasurementCompareData mcd = new MeasurementCompareData(m_LeftMatched[i], m_RightMatched[i]);
                    mcd.SNRComparison(snrCompare, PlusL1Var, MinusL1Var, PlusL2Var, MinusL2Var);
                }
            }
        }

        public override string ToString()
        {

            string hdr = string.Format("Epoch {0}:", m_MeasurementSet1.Header.ReceiverTime);
            string rcv1 = string.Format("{0} ({1})", m_MeasurementSet1.Tag, m_MeasurementSet1.Measurements.Count);
            string rcv2 = string.Format("{0} ({1})", m_MeasurementSet2.Tag, m_MeasurementSet2.Measurements.Count);
            // The header row gives the epoch label and each set's Tag with its measurement count,
            // followed by a blank line.
            StringBuilder sb = new StringBuilder(string.Format("{0, -20}{1, 28} <> {2, -28}\r\n\r\n", hdr, rcv1, rcv2));

            int l = 0;
            int r = 0;

            MeasurementSorter ms = new MeasurementSorter();

            // Same merge walk as the constructor, but each unmatched measurement is also printed,
            // paired with null so its row shows ***MISSING***.
            while (l < m_Left.Count && r < m_Right.Count)
            {
                if (ms.Compare(m_Left[l], m_Right[r]) == 0)
                {
                    MeasurementCompareData mcd = new MeasurementCompareData(m_Left[l], m_Right[r]);
                    sb.Append(mcd.ToString());
                    l++;
                    r++;
                }
                else if (ms.Compare(m_Left[l], m_Right[r]) < 0)
                {
                    MeasurementCompareData mcd = new MeasurementCompareData(m_Left[l], null);
                    sb.Append(mcd.ToString());
                    l++;
                }
                else
                {
                    MeasurementCompareData mcd = new MeasurementCompareData(null, m_Right[r]);
                    sb.Append(mcd.ToString());
                    r++;
                }
            }
            // Leftovers on either side have no partner and are printed alone.
            while (l < m_Left.Count)
            {
                MeasurementCompareData mcd = new MeasurementCompareData(m_Left[l], null);
                sb.Append(mcd.ToString());
                l++;
            }

            while (r < m_Right.Count)
            {
                MeasurementCompareData mcd = new MeasurementCompareData(null, m_Right[r]);
                sb.Append(mcd.ToString());
                r++;
            }

            return sb.ToString();
        }
        #endregion
        #region nested class types
        private class MeasurementSorter : IComparer<Measurement>
	    {
            #region instance methods
		    /// <summary>
		    /// Orders by SVType, then SVID, by subtracting their values; zero means the same system
		    /// and satellite.
		    /// </summary>
		    public int Compare(Measurement m1, Measurement m2)
		    {
			    if (m1.SVType == m2.SVType)
                {
				    return (m1.SVID - m2.SVID);
                }
			    return (m1.SVType - m2.SVType);
		    }
		    #endregion
        }
        #endregion
    }
}
