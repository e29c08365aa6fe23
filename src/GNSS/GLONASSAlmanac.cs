/*
 * Parses a GLONASS almanac reply into fields when constructed and writes it to a file on Save.
 * Saving needs a GLONASS ephemeris with the same PRN from AlmanacManager; without one, no file is
 * written. The file name is the path prefix, then "AlmR", then the PRN in two digits: prefix
 * "C:\alm\" and PRN 7 give "C:\alm\AlmR07". The prefix must therefore end in a separator.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    public class GLONASSAlmanac : Almanac
    {
        ushort DayNumber;
        byte FDMANumber;
        double Eccentricity;
        double ArgOfPerigee;
        double OrbitPeriod;
        double OrbitalPeriodCorrection;
        double LongFirstAscendingNode;
        double TimeAscendingNode;
        double Inclination;
        double A0;
        byte Health;

        public byte FDMA { get; private set; }

        public GLONASSAlmanac(int svPrn, byte[] data) 
            : base(svPrn, data)
        {
            // Fields are read in sequence, so the order of these calls fixes which reply bytes
            // land in which field.
            DayNumber = GetWord();
            FDMANumber = GetByte();
            FDMA = FDMANumber;
            Eccentricity = GetDouble();
            ArgOfPerigee = GetDouble();
            OrbitPeriod = GetDouble();
            OrbitalPeriodCorrection = GetDouble();
            LongFirstAscendingNode = GetDouble();
            TimeAscendingNode = GetDouble();
            Inclination = GetDouble();
            A0 = GetDouble();
            Health = GetByte();
        }

        public override void Save(string path)
        {
            GlonassEphemeris eph = AlmanacManager.Instance.GetHelperEphemeris(this) as GlonassEphemeris;
            if (eph != null)
            {
                string filename = String.Format("{1}AlmR{0:d2}", this.SV_PRN, path);
                using (FileStream fs = new FileStream(filename, FileMode.Create))
                {
                    STIMOutputFramer osf = new STIMOutputFramer();
                    osf.AppendByte((byte)SV_PRN);
                    osf.AppendByte(2);
                    osf.AppendDouble(Eccentricity);
                    osf.AppendDouble(ArgOfPerigee);
                    osf.AppendDouble(OrbitPeriod);
                    osf.AppendDouble(OrbitalPeriodCorrection);
                    // The output order differs from the parse order, with A0 written before
                    // LongFirstAscendingNode. Reordering these lines changes the file layout.
                    osf.AppendDouble(A0);
                    osf.AppendDouble(LongFirstAscendingNode);
                    osf.AppendDouble(TimeAscendingNode);
                    osf.AppendDouble(Inclination);
                    osf.AppendWord(DayNumber);
                    osf.AppendByte((byte)SV_PRN);
                    osf.AppendByte(Health);
                    // The source and FDMA bytes come from the matching ephemeris, not from this
                    // almanac.
                    osf.AppendByte(eph.EphemerisSource);
                    osf.AppendByte(eph.FDMA);
                    osf.PrepareForTransmission(5, 1);
                    osf.Write(fs);
                }
            }
        }
    }
}
