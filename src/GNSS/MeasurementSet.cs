/*
 * Decodes one epoch of raw observations into a header plus a list of satellite measurements, then
 * offers filters, counts and text output over them. In TSIP2 the epoch spans several messages: the
 * header comes from the first, and each later message adds a tick header and its measurements. In
 * DCOL one record holds the header, the inter-system clock offset section and NumberSVs
 * measurements, in that order. Filters change the lists in place, so they affect later counts, CSV
 * output and Compare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Brimeto.LORVAREL.GNSS
{
    [Serializable]
    public class MeasurementSet : MultiProtocolDecodeable
    {
        public EpochHeader Header;
        public List<Measurement> Measurements;
        /// <summary>
        /// Filled only by the DCOL path and not exposed.
        /// </summary>
        InterSystemClockOffset m_InterSystemClockOffset;
        public String Tag { get; private set; }

        /// <summary>
        /// Counts are recomputed on each read, so they reflect any filtering done since.
        /// </summary>
        public int GPSCount
        {
            get
            {
                return Measurements.Count(p => p.SVType == GNSS.System.GPS);

            }
        }

        public int GlonassCount
        {
            get
            {
                return Measurements.Count(p => p.SVType == GNSS.System.GLONASS);
            }
        }

        public MeasurementSet(String tag)
        {
            Tag = tag;
            Header = new EpochHeader();
            m_InterSystemClockOffset = new InterSystemClockOffset();
            Measurements = new List<Measurement>();
        }

        public override bool DecodeFromTSIP2(TSIP2Data data)
        {
            // Reset comes before the header decode. Each NextMessage that returns true is then
            // read as one tick block of header fields and measurements.
            data.Reset();
            Header.DecodeFromTSIP2(data);

            while (data.NextMessage()) // handle the tick data
            {
                data.GetWord(); // TickWeekNumber
                data.GetByte(); // TickSequence
                // The tick receiver time has the same firmware-dependent width as the header's,
                // and must be skipped with that width to keep later fields aligned.
                if (!Defines.IsPostReceiverTimeProtocolChanges)
                {
                    data.GetDouble();   // TickReceiverTime
                }
                else
                {
                    data.GetUint(); // TickReceiverTime
                }
                byte NumMeas = data.GetByte();
                for (int i = 0; i < NumMeas; ++i) // handle the measurments
                {
                    Measurement measurement = new Measurement();
                    measurement.DecodeFromTSIP2(data);
                    Measurements.Add(measurement);
                }
            }
            return true;
        }

        public override bool DecodeFromDCOL(DCOLData data)
        {
            Header.DecodeFromDCOL(data);
            m_InterSystemClockOffset.DecodeFromDCOL(data);

            // Measurements are appended, so decoding twice into one set keeps both epochs'
            // measurements.
            for (int i = 0; i < Header.NumberSVs; ++i) // handle the measurments
            {
                Measurement measurement = new Measurement();
                measurement.DecodeFromDCOL(data);
                Measurements.Add(measurement);
            }
            return true;
        }

        public override string ToString()
        {
            // The tag line is unindented, the header sits one level in, each measurement two
            // levels in, and their blocks a further level.
            TabHelper th = TabHelper.Instance;
            StringBuilder sb = new StringBuilder(Tag + "\r\n");
            th.Inc();
            sb.Append(Header.ToString());
            th.Inc();
            foreach (Measurement measurement in Measurements)
            {
                sb.Append(measurement.ToString());
            }
            th.Dec();
            th.Dec();
            return sb.ToString();
        }

        public void ElevationFilter(int degrees)
        {
            // Drops whole satellites below the mask; one at exactly the given elevation stays.
            Measurements.RemoveAll(delegate(Measurement p) { return p.Elevation < degrees; });
        }

        public void L1SNRMinFilter(float minSNR)
        {
            foreach (Measurement measurement in Measurements)
            {
                measurement.L1SNRMinFilter(minSNR);
            }
        }

        public void L2SNRMinFilter(float minSNR)
        {
            foreach (Measurement measurement in Measurements)
            {
                measurement.L2SNRMinFilter(minSNR);
            }
        }

        public void L1SNRMaxFilter(float maxSNR)
        {
            foreach (Measurement measurement in Measurements)
            {
                measurement.L1SNRMaxFilter(maxSNR);
            }
        }

        public void L2SNRMaxFilter(float maxSNR)
        {
            foreach (Measurement measurement in Measurements)
            {
                measurement.L2SNRMaxFilter(maxSNR);
            }
        }

        /// <summary>
        /// Emits two columns per satellite number, L1 C/A SNR then an L2 SNR, with 0 where the
        /// satellite or signal is missing. GPS uses the L2 E signal and GLONASS the L2 C/A signal.
        /// An extra comma between the groups leaves one empty column, and the output ends with a
        /// comma. A GPS satellite with L1 45.5 and no L2 writes 45.5,0, and the invariant culture
        /// keeps the decimal point a dot.
        /// </summary>
        public string CSVString()
        {
            StringBuilder sb = new StringBuilder();

            // 1-32 GPS 1575, 1227
            for (int i = GPS.MinimumSVNum; i <= GPS.MaximumSVNum; ++i)
            {
                float l1SNR = 0;
                float l2SNR = 0;

                // Find returns the first match, so a duplicate satellite entry is ignored.
                Measurement m = Measurements.Find(delegate(Measurement p) { return p.SVID == i && p.SVType == GNSS.System.GPS; });
                if (m != null)
                {
                    Block b = m.Blocks.Find(delegate(Block p) { return p.Type == GNSS.Frequency.L1 && p.TrackType == GNSS.Signal.CA; });
                    if (b != null)
                    {
                        l1SNR = b.SNR;
                    }

                    b = m.Blocks.Find(delegate(Block p) { return p.Type == GNSS.Frequency.L2 && p.TrackType == GNSS.Signal.E; });
                    if (b != null)
                    {
                        l2SNR = b.SNR;
                    }
                }

                sb.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1},", l1SNR, l2SNR));
            }

            sb.Append(",");

            // 1-24 Glonass 1602 1246
            for (int i = GLONASS.MinimumSVNum; i <= GLONASS.MaximumSVNum; ++i)
            {
                float l1SNR = 0;
                float l2SNR = 0;

                Measurement m = Measurements.Find(delegate(Measurement p) { return p.SVID == i && p.SVType == GNSS.System.GLONASS; });
                if (m != null)
                {
                    Block b = m.Blocks.Find(delegate(Block p) { return p.Type == GNSS.Frequency.L1 && p.TrackType == GNSS.Signal.CA; });
                    if (b != null)
                    {
                        l1SNR = b.SNR;
                    }

                    b = m.Blocks.Find(delegate(Block p) { return p.Type == GNSS.Frequency.L2 && p.TrackType == GNSS.Signal.CA; });
                    if (b != null)
                    {
                        l2SNR = b.SNR;
                    }
                }

                sb.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1},", l1SNR, l2SNR));
            }
            return sb.ToString();
        }

        public MeasurementSetCompareData Compare(MeasurementSet other)
        {
            return new MeasurementSetCompareData(this, other);
        }
    }
}
