/*
 * Holds a PRN and raw reply bytes for subclasses to parse, with Endianize set from the host's byte
 * order.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public abstract class Almanac : FieldWrangler
    {
        public int SV_PRN { get; private set; }

        public Almanac(int svPrn, byte[] data)
        {
            Endianize = BitConverter.IsLittleEndian;
            SV_PRN = svPrn;
            Data = data;
        }

        public abstract void Save(string path);
    }
}
