/*
 * Event data holding two measurement sets, given to the constructor and only readable afterwards.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class EpochComparisonEventArgs : EventArgs
    {
        public MeasurementSet MeasurementSet1 { get; private set; }
        public MeasurementSet MeasurementSet2 { get; private set; }

        public EpochComparisonEventArgs(MeasurementSet m1, MeasurementSet m2)
        {
            this.MeasurementSet1 = m1;
            this.MeasurementSet2 = m2;
        }
    }
}
