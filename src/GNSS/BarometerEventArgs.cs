/*
 * Event data that copies the pressure and receiver time out of a barometer report when
 * constructed, for BarometerReading subscribers.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class BarometerEventArgs : EventArgs
    {
        public float Pressure { get; private set; }
        public double ReceiverTime { get; private set; }

        public BarometerEventArgs(BarometerReport br)
        {
            Pressure = br.BaroPressure;
            ReceiverTime = br.ReceiverTime;
        }
    }
}
