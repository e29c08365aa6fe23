/*
 * An immutable pair of receiver time and signal level. ToString prints the SNR to one decimal
 * place.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class SNRCollate
    {
        public SNRCollate(Single gpsTime, Single snr)
        {
            SNR = snr;
            GPSTime = gpsTime;
        }

        public Single SNR { get; private set; }
        public Single GPSTime { get; private set; }

        public override string ToString()
        {
            return string.Format("GPS Time={0} SNR={1:n1}", GPSTime, SNR);
        }
    }
}
