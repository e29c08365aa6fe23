/*
 * Pairs measurement sets from two GNSS handlers by equal receiver time and raises
 * EpochComparisonAvailable for each pair found. Each incoming set is added to its handler's list,
 * and entries more than 3000 receiver-time units older than it are pruned. Then every
 * second-handler set with an exact match in the first list is paired and removed from both lists.
 * Start clears the lists and subscribes to both handlers; Cleanup unsubscribes. The file also
 * defines the recorder's finished and measurement-count event arguments.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.LORVAREL.GNSS
{
    public class SimpleMeasurementRecorder : GNSSRecorder
    {
        GNSSHandler         m_GNSS1Handler;
        GNSSHandler         m_GNSS2Handler;

        List<MeasurementSet> m_GNSS1Measurements;
        List<MeasurementSet> m_GNSS2Measurements;

        public event EventHandler<EpochComparisonEventArgs> EpochComparisonAvailable;

        public SimpleMeasurementRecorder(GNSSHandler GNSS1, GNSSHandler GNSS2)
            : base()
        {
            m_GNSS1Measurements = new List<MeasurementSet>();
            m_GNSS2Measurements = new List<MeasurementSet>();

            m_GNSS1Handler = GNSS1;
            m_GNSS2Handler = GNSS2;
            
            this.Timeout = -1;
        }

        public override void Start()
        {
            Clear();
            m_GNSS1Handler.MeasurementAvailable += MeasurementAvailable;
            m_GNSS2Handler.MeasurementAvailable += MeasurementAvailable;
            base.Start();
        }

        protected override void Cleanup()
        {
            m_GNSS1Handler.MeasurementAvailable -= MeasurementAvailable;
            m_GNSS2Handler.MeasurementAvailable -= MeasurementAvailable;
            base.Cleanup();
        }

        public void Clear()
        {
            m_GNSS1Measurements.Clear();
            m_GNSS2Measurements.Clear();
        }

        private void MeasurementAvailable(object obj, MeasurementEventArgs mea)
        {
            lock (this)
            {
                //Get the new measurement
                MeasurementSet ms = mea.GNSSMeasurementSet;

                // Only the first handler is told apart; a set from any other sender goes to the
                // second list.
                if (obj.Equals(m_GNSS1Handler))
                {
                    //Add it to the list
                    m_GNSS1Measurements.Add(ms);
                    //Remove stale epochs
                    double staleEpochs = ms.Header.ReceiverTime - 3000;
                    // Pruning is relative to the newest set: a ReceiverTime of 10000 removes
                    // entries below 7000 and keeps one at exactly 7000.
                    m_GNSS1Measurements.RemoveAll(p => p.Header.ReceiverTime < staleEpochs);
                }
                else    //This is the base
                {
                    //Add it to the list
                    m_GNSS2Measurements.Add(mea.GNSSMeasurementSet);
                    //Remove stale epochs
                    double staleEpochs = ms.Header.ReceiverTime - 3000;
                    m_GNSS2Measurements.RemoveAll(p => p.Header.ReceiverTime < staleEpochs);
                }



                //Loop and remove every base epoch that we have a rover for. Send an EpochComparison every time we do this
                List<MeasurementSet> toRemove = new List<MeasurementSet>();
                foreach (MeasurementSet testMS in m_GNSS2Measurements)
                {
                    // Needs an exact ReceiverTime match; the first matching first-handler set is
                    // used.
                    MeasurementSet r = m_GNSS1Measurements.Find(p => p.Header.ReceiverTime == testMS.Header.ReceiverTime);
                    if (r != null)
                    {
                        if (EpochComparisonAvailable != null)
                        {
                            // Subscribers run while this lock is held, on the thread that
                            // delivered the measurement.
                            EpochComparisonAvailable(this, new EpochComparisonEventArgs(r, testMS));
                        }
                        m_GNSS1Measurements.Remove(r);
                        toRemove.Add(testMS);
                    }
                }
                // Second-handler sets are removed after the loop, because removing from a list
                // during its foreach throws InvalidOperationException.
                foreach (MeasurementSet me in toRemove)
                {
                    m_GNSS2Measurements.Remove(me);
                }
            }
        }
    }

    public class GNSSRecorderFinishedEventArgs : EventArgs
    {
        public enum ResultCode
        {
            Complete,
            Timeout,
            Halted
        };

        public ResultCode Result { get; private set; }
        public TimeSpan Duration { get; private set; }

        public GNSSRecorderFinishedEventArgs(ResultCode rc, DateTime startTime)
            : base()
        {
            Result = rc;
            // Measured when the arguments are built, from DateTime.Now minus the given start time.
            Duration = DateTime.Now - startTime;
        }
    }

    public class GNSSRecorderMeasurementRecordedEventArgs : EventArgs
    {
        public int Count { get; private set; }

        public GNSSRecorderMeasurementRecordedEventArgs(int count)
            : base()
        {
            Count = count;
        }
    }
}
