/*
 * Parses a GLONASS ephemeris record from the receiver's bytes into read-only properties. The base
 * Ephemeris constructor receives the satellite number and data first. This constructor then reads
 * every field with the base class's sequential readers, so the order of the assignments is the
 * record layout. Unlike the GPS record, no byte is skipped.
 */
using System;
using System.Linq;

namespace Brimeto.LORVAREL.GNSS
{
    public class GlonassEphemeris : Ephemeris
    {
        #region Properties
        // note these are the internal names from the FW, not full names.
        // I have replaced characters used in variable names that aren't legal in C#
        public short WeekEphValidRefTime { get; private set; }
        public uint GPSTimeEphValidRefTime { get; private set; }
        public short GPSWeekEphDecodeRefTime { get; private set; }
        public uint GPSTimeEphDecodeRefTime { get; private set; }
        public short GlonassDayNumber { get; private set; }
        public byte RefTimeOfEphemeris { get; private set; }
        public byte LeapSeconds { get; private set; }
        public byte Flags { get; private set; }
        public uint FrameStartTime { get; private set; }
        public byte AgeOfData { get; private set; }
        public byte EphemerisSource { get; private set; }
        public byte FDMA { get; private set; }
        public byte Health { get; private set; }
        public byte Generation { get; private set; }
        public byte UDRE { get; private set; }
        public double X { get; private set; }
        public double XVelocity { get; private set; }
        public double XAcceleration { get; private set; }
        public double Y { get; private set; }
        public double YVelocity { get; private set; }
        public double YAcceleration { get; private set; }
        public double Z { get; private set; }
        public double ZVelocity { get; private set; }
        public double ZAcceleration { get; private set; }
        public double A0UTC { get; private set; }
        public double A0 { get; private set; }
        public double A1 { get; private set; }
        public double TauGPS { get; private set; }
        public double DeltaTauN { get; private set; }

        #endregion
        
        /// <summary>
        /// Layout read here: short, uint, short, uint, short, three bytes, uint, six bytes, then
        /// fourteen doubles. Adding, removing or reordering a call shifts every later field.
        /// </summary>
        public GlonassEphemeris(int svPrn, byte[] data)
            : base(svPrn, data)
        {
            // The two reference times each arrive as a short week value followed by a uint time
            // value.
            WeekEphValidRefTime = GetShort();
            GPSTimeEphValidRefTime = GetUint();
            GPSWeekEphDecodeRefTime = GetShort();
            GPSTimeEphDecodeRefTime = GetUint();
            GlonassDayNumber = GetShort();
            RefTimeOfEphemeris = GetByte();
            LeapSeconds = GetByte();
            Flags = GetByte();
            FrameStartTime = GetUint();
            AgeOfData = GetByte();
            EphemerisSource = GetByte();
            FDMA = GetByte();
            Health = GetByte();
            Generation = GetByte();
            UDRE = GetByte();
            // Position, velocity and acceleration are read per axis, X then Y then Z, each axis as
            // three consecutive doubles.
            X = GetDouble();
            XVelocity = GetDouble();
            XAcceleration = GetDouble();
            Y = GetDouble();
            YVelocity = GetDouble();
            YAcceleration = GetDouble();
            Z = GetDouble();
            ZVelocity = GetDouble();
            ZAcceleration = GetDouble();
            // The record ends with five more doubles; nothing is read after DeltaTauN.
            A0UTC = GetDouble();
            A0 = GetDouble();
            A1 = GetDouble();
            TauGPS = GetDouble();
            DeltaTauN = GetDouble();
        }
    }
}
