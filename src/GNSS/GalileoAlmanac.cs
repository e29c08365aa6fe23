/*
 * Keeps a Galileo almanac's PRN and raw bytes without parsing them; Save always throws
 * NotSupportedException.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class GalileoAlmanac : Almanac
    {
        public GalileoAlmanac(int svPrn, byte[] data)
            : base(svPrn, data)
        {
        }

        public override void Save(string path)
        {
            throw new NotSupportedException();
        }
    }
}
