using System;

#if (WINDOWS_MOBILE)
#endif

namespace Brimeto.LORVAREL.GNSS
{
    public abstract class GNSSHandler
    {
        public abstract void Start();
        public abstract void Stop();

        public GNSSHandler(String tag)
        {
            Tag = tag;
        }

        public String Tag { get; private set; }

        public event EventHandler<MeasurementEventArgs> MeasurementAvailable;
        public void FireMeasurementSet(MeasurementSet ms)
        {
            if (MeasurementAvailable != null)
            {
                MeasurementAvailable(this, new MeasurementEventArgs(ms));
            }
        }
    }

    public class MeasurementEventArgs : EventArgs
    {
        public MeasurementEventArgs(MeasurementSet ms)
        {
            GNSSMeasurementSet = ms;
        }

        public MeasurementSet GNSSMeasurementSet { get; private set; }
    }
}
