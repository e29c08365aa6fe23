/*
 * Event data carrying one band tracking report, passed unchanged to BandInfoAvailable subscribers.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class BandInfoEventArgs : EventArgs
    {
        public AdvSVTrackingBandReport Report { get; private set; }

        public BandInfoEventArgs(AdvSVTrackingBandReport report)
        {
            Report = report;
        }
    }
}
