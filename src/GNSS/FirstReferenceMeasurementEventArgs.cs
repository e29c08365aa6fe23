/*
 * Event data carrying one SNRList, set in the constructor and read-only to code outside the class.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    public class FirstReferenceMeasurementEventArgs : EventArgs
    {
        #region properties
        public SNRList ReferenceSNRList { get; private set; }
        #endregion
        #region instance methods
        public FirstReferenceMeasurementEventArgs(SNRList list)
        {
            ReferenceSNRList = list;
        }
        #endregion
    }
}
