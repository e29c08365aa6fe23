/*
 * Parses a GPS ephemeris record from the receiver's bytes into read-only properties. The base
 * Ephemeris constructor receives the satellite number and data first. This constructor then pulls
 * each field in turn with the base class's sequential readers, so the order of the assignments is
 * the record layout.
 */
using System;
using System.Linq;

namespace Brimeto.LORVAREL.GNSS
{
    public class GPSEphemeris : Ephemeris
    {
        #region Properties
        // note these are the internal names from the FW, not full names.
        // I have replaced characters used in variable names that aren't legal in C#
        public short EphWeekNumber { get; private set; }
        public short IODC { get; private set; }
        public byte IODE { get; private set; }
        public uint TOW { get; private set; }
        public uint TOC { get; private set; }
        public uint TOE { get; private set; }
        public double TGD { get; private set; }
        public double AF2 { get; private set; }
        public double AF1 { get; private set; }
        public double AF0 { get; private set; }
        public double CRS { get; private set; }
        public double DeltaN { get; private set; }
        public double M_0 { get; private set; }
        public double CUC { get; private set; }
        public double Eccentricity { get; private set; }
        public double CUS { get; private set; }
        public double SqrtA { get; private set; }
        public double CIC { get; private set; }
        public double Omega_0 { get; private set; }
        public double CIS { get; private set; }
        public double I_0 { get; private set; }
        public double CRC { get; private set; }
        public double Omega { get; private set; }
        public double OmegaDot { get; private set; }
        public double IDot { get; private set; }
        public uint Flags { get; private set; }
        #endregion

        /// <summary>
        /// Layout read here: two shorts, one discarded byte, one byte, three uints, nineteen
        /// doubles and a closing uint. Reordering or removing any call shifts every later field.
        /// </summary>
        public GPSEphemeris(int svPrn, byte[] data)
            : base(svPrn, data)
        {
            EphWeekNumber = GetShort();
            IODC = GetShort();
            // This byte is read only to move past it, so IODE comes from the byte after it.
            GetByte();
            IODE = GetByte(); // why is this a byte from the receiver, but an int elsewhere...
            // TOW, TOC and TOE are read as unsigned 32-bit values, unlike the short week number
            // and IODC before them.
            TOW = GetUint();
            TOC = GetUint();
            TOE = GetUint();
            TGD = GetDouble();
            AF2 = GetDouble();
            AF1 = GetDouble();
            AF0 = GetDouble();
            CRS = GetDouble();
            DeltaN = GetDouble();
            M_0 = GetDouble();
            CUC = GetDouble();
            Eccentricity = GetDouble();
            CUS = GetDouble();
            SqrtA = GetDouble();
            CIC = GetDouble();
            Omega_0 = GetDouble();
            CIS = GetDouble();
            I_0 = GetDouble();
            CRC = GetDouble();
            Omega = GetDouble();
            OmegaDot = GetDouble();
            IDot = GetDouble();
            Flags = GetUint();
        }
    }
}
