/*
 * Builds a GPS almanac from a received record and writes it out again as a framed STIM packet
 * file, one file per PRN.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    public class GPSAlmanac : Almanac
    {
        /// <summary>
        /// These are declared in read order: a 2-byte week, a 4-byte time of applicability, nine
        /// 8-byte orbit and clock values and a health byte, the 79-byte layout the tests'
        /// GPSAlmanacData builds.
        /// </summary>
        ushort WeekNumber;
        uint TimeOfApplicability;
        double SqrtA;
        double Eccentricity;
        double ArgOfPerigee;
        double MeanAnomaly;
        double LongAscendingNode;
        double RateOfRightAscension;
        double Inclination;
        double AF0;
        double AF1;
        byte Health;

        /// <summary>
        /// Fields are read in wire order; each Get moves the cursor past its own bytes.
        /// </summary>
        public GPSAlmanac(int svPrn, byte[] data)
            : base(svPrn, data)
        {
            WeekNumber = GetWord();
            TimeOfApplicability = GetUint();
            SqrtA = GetDouble();
            Eccentricity = GetDouble();
            ArgOfPerigee = GetDouble();
            MeanAnomaly = GetDouble();
            LongAscendingNode = GetDouble();
            RateOfRightAscension = GetDouble();
            Inclination = GetDouble();
            AF0 = GetDouble();
            AF1 = GetDouble();
            Health = GetByte();
        }

        /// <summary>
        /// Writes "AlmG" and the two-digit PRN after the path prefix, as one packet 5/0 that starts
        /// with the PRN and the system code 0.
        /// </summary>
        public override void Save(string path)
        {
            // Slot {1} is the path and {0:d2} the PRN, so path "out/" and PRN 5 give "out/AlmG05";
            // the path must end in a separator.
            string filename = String.Format("{1}AlmG{0:d2}", this.SV_PRN, path);
            // FileMode.Create replaces an earlier file for the same PRN.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                STIMOutputFramer osf = new STIMOutputFramer();
                osf.AppendByte((byte)SV_PRN);
                osf.AppendByte(0);
                // The output order differs from the read order: the nine doubles come first, then
                // time of applicability and week.
                osf.AppendDouble(SqrtA);
                osf.AppendDouble(Eccentricity);
                osf.AppendDouble(ArgOfPerigee);
                osf.AppendDouble(MeanAnomaly);
                osf.AppendDouble(LongAscendingNode);
                osf.AppendDouble(RateOfRightAscension);
                osf.AppendDouble(Inclination);
                osf.AppendDouble(AF0);
                osf.AppendDouble(AF1);
                osf.AppendUint(TimeOfApplicability);
                osf.AppendWord(WeekNumber);
                // The PRN is written a second time here, just before health.
                osf.AppendByte((byte)SV_PRN);
                osf.AppendByte(Health);
                // Framing is applied once every field is appended; the tests expect Wire.Stim(5,
                // 0, payload) for exactly these bytes.
                osf.PrepareForTransmission(5, 0);
                osf.Write(fs);
            }
        }
    }
}
