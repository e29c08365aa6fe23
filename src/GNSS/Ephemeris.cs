/*
 * Base for ephemeris records that stores a satellite PRN and raw data bytes, and sets Endianize
 * when the host is little-endian.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public abstract class Ephemeris : FieldWrangler
    {
        public int SV_PRN { get; private set; }

        public Ephemeris(int svPrn, byte[] data)
        {
            Endianize = BitConverter.IsLittleEndian;
            SV_PRN = svPrn;
            Data = data;
        }
    }
}
