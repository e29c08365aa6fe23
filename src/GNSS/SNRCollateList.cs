/*
 * Collects SNR readings for one satellite system, SV number and tracking band, all fixed at
 * construction. It keeps at most one reading per receiver time and reports their mean.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Brimeto.LORVAREL.GNSS
{
    public class SNRCollateList : List<SNRCollate>
    {
        private GNSS.System m_System;
        private Byte m_SVID;
        private AdvSVTrackingBandReport.TrackingBand m_Band;

        public SNRCollateList(GNSS.System system, Byte svid, AdvSVTrackingBandReport.TrackingBand band)
        {
            m_System = system;
            m_SVID = svid;
            m_Band = band;
        }

        /// <summary>
        /// Returns true only when a reading was added. The report must match the system and band,
        /// list an entry for the SV, and have the Tracking flag set. Its receiver time must not
        /// already be held, so a repeated report for one epoch counts once.
        /// </summary>
        public Boolean AddReading(AdvSVTrackingBandReport report)
        {
            if (report.Band == m_Band && report.System == m_System)
            {
                AdvSVTrackingBandReport.SVBandInfo data = report.BandInfoList.Find(p => p.SVPRN == m_SVID);
                if (data != null)
                {
                    if ((data.TrackingFlag & AdvSVTrackingBandReport.BandTrackingFlag.Tracking) > 0)
                    {
                        if (Find(p => p.GPSTime == report.ReceiverTime) == null)
                        {
                            SNRCollate reading = new SNRCollate(report.ReceiverTime, data.SignalLevel);
                            Add(reading);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public Single AverageSNR
        {
            get
            {
                // An empty list gives 0 instead of dividing by zero.
                if (Count == 0)
                {
                    return 0;
                }
                else
                {
                    // Summed in Double before a single division, so readings of 40, 42 and 44 give
                    // 42.
                    Double total = 0;
                    foreach (SNRCollate reading in this)
                    {
                        total += reading.SNR;
                    }
                    return (Single)(total / Count);
                }
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // Writes one header line, then one line per reading, each ending in CRLF, then a blank
            // line.
            builder.Append(string.Format("{0} {1} {2}, AverageSNR={3} Count={4}\r\n", m_System, m_SVID, m_Band, AverageSNR, Count));
            foreach (SNRCollate reading in this)
            {
                builder.Append(string.Format("{0}\r\n", reading.ToString()));
            }
            builder.Append("\r\n");
            return builder.ToString();
        }
    }
}
