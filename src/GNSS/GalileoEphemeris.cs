/*
 * Adds no fields of its own; all parsing is left to the Ephemeris base.
 */
namespace Brimeto.LORVAREL.GNSS
{
    public class GalileoEphemeris : Ephemeris
    {
        public GalileoEphemeris(int svPrn, byte[] data)
            : base(svPrn, data)
        {
        }
    }
}
