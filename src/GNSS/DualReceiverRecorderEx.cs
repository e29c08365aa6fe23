/*
 * Records epochs in which two GNSS receivers produced measurement sets at the same receiver time
 * and each saw enough satellites on every signal. Start clears the buffers, resets the results and
 * the first-reference flag, and subscribes one handler to both receivers; Cleanup unsubscribes it.
 * Under a lock, each arriving set is buffered for its receiver and old epochs are pruned. Every
 * receiver-2 set is then paired with the receiver-1 set of equal time. Pairs that pass the
 * per-signal count thresholds become MatchedSNRList results, and Completed is called once the
 * result count reaches EpochCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Brimeto.LORVAREL.GNSS
{
    public class DualReceiverRecorderEx : GNSSRecorder
    {
        #region fields
        /// <summary>
        /// Raised at most once per Start, on a thread-pool thread, with an SNRList built from the
        /// first measurement set that arrives from the first receiver.
        /// </summary>
        public event EventHandler<FirstReferenceMeasurementEventArgs> FirstReferenceMeasurement;
        #endregion
        #region properties
        /// <summary>
        /// Matched epochs in the order they were accepted; null until Start first runs, then
        /// replaced with a fresh list on every Start.
        /// </summary>
        public List<MatchedSNRList> Results { get; private set; }
        /// <summary>
        /// Number of accepted results at which Completed is called; 5 unless changed.
        /// </summary>
        public uint EpochCount { get; set; }
        /// <summary>
        /// Minimum number of receiver-2 entries that must match receiver 1 on this signal; the four
        /// counts default to 1 and must all be met together for an epoch to be kept.
        /// </summary>
        public uint GPSL1SVCount { get; set; }
        public uint GPSL2SVCount { get; set; }
        public uint GlonassL1SVCount { get; set; }
        public uint GlonassL2SVCount { get; set; }
        #endregion
        #region instance methods
        /// <summary>
        /// Runs on a thread-pool worker so subscribers do not execute inside the lock held by
        /// MeasurementAvailable.
        /// </summary>
        private void FirstReferenceMeasurementThread(object obj)
        {
            FirstReferenceMeasurementEventArgs e = obj as FirstReferenceMeasurementEventArgs;
            if (FirstReferenceMeasurement != null)
            {
                FirstReferenceMeasurement(this, e);
            }
        }
        private void FireFirstReferenceMeasurement(SNRList list)
        {
            // The flag is cleared by Start, so only the first receiver-1 set after each Start
            // raises the event.
            if (!m_FiredFirstRef)
            {
                FirstReferenceMeasurementEventArgs args = new FirstReferenceMeasurementEventArgs(list);
                ThreadPool.QueueUserWorkItem(this.FirstReferenceMeasurementThread, args);
                m_FiredFirstRef = true;
            }
        }
    #endregion
    #region instance fields
        private List<MeasurementSet> m_GNSS1Measurements;
        private List<MeasurementSet> m_GNSS2Measurements;
        private bool m_FiredFirstRef;
    #endregion
    #region instance fields
        private GNSSHandler m_GNSS1Handler;
        private GNSSHandler m_GNSS2Handler;
    #endregion
    #region instance methods
        /// <summary>
        /// GNSS1 is the reference receiver and GNSS2 the test receiver: only GNSS1 sets raise the
        /// first-reference event, and GNSS1's list comes first in each result.
        /// </summary>
        public DualReceiverRecorderEx(GNSSHandler GNSS1, GNSSHandler GNSS2) : base()
        {
            m_GNSS1Measurements = new List<MeasurementSet>();
            m_GNSS2Measurements = new List<MeasurementSet>();

            m_GNSS1Handler = GNSS1;
            m_GNSS2Handler = GNSS2;

            EpochCount = 5;
            GPSL1SVCount = 1;
            GPSL2SVCount = 1;
            GlonassL1SVCount = 1;
            GlonassL2SVCount = 1;
        }
        public override void Start()
        {
            Clear();
            // reset in case this instance is reused
            m_FiredFirstRef = false;
            // reset results
            Results = new List<MatchedSNRList>();

            // Results is created before these subscriptions, so it exists before the first
            // measurement can be handled.
            m_GNSS1Handler.MeasurementAvailable += new EventHandler<MeasurementEventArgs>(MeasurementAvailable);
            m_GNSS2Handler.MeasurementAvailable += new EventHandler<MeasurementEventArgs>(MeasurementAvailable);
            base.Start();
        }
        protected override void Cleanup()
        {
            // A new delegate for the same method and target compares equal, so this removes the
            // subscription added in Start.
            m_GNSS1Handler.MeasurementAvailable -= new EventHandler<MeasurementEventArgs>(MeasurementAvailable);
            m_GNSS2Handler.MeasurementAvailable -= new EventHandler<MeasurementEventArgs>(MeasurementAvailable);
            base.Cleanup();
        }
        public void Clear()
        {
            m_GNSS1Measurements.Clear();
            m_GNSS2Measurements.Clear();
        }
        private void MeasurementAvailable(object obj, MeasurementEventArgs mea)
        {
            // Both receivers' events share one lock, so buffering, pruning and matching for one
            // arrival finish before the next arrival begins.
            lock (this)
            {
                // when we receive full x epoch, we can match and report
                if (obj.Equals(m_GNSS1Handler))
                {
                    MeasurementSet ms1;
                    ms1 = mea.GNSSMeasurementSet;
                    m_GNSS1Measurements.Add(ms1);
                    FireFirstReferenceMeasurement(new SNRList(ms1));
                    // remove stale epochs
                    double staleEpochs = ms1.Header.ReceiverTime - 3000;
                    // Keeps only sets within 3000 receiver-time units of the arriving one: a set
                    // at 10000 removes every set below 7000. Each receiver's buffer is pruned only
                    // when that receiver reports.
                    m_GNSS1Measurements.RemoveAll(p => p.Header.ReceiverTime < staleEpochs);
                }
                else
                {
                    // Any sender other than the first handler is treated as the second receiver.
                    m_GNSS2Measurements.Add(mea.GNSSMeasurementSet);
                    // remove stale epochs
                    double staleEpochs = mea.GNSSMeasurementSet.Header.ReceiverTime - 3000;
                    m_GNSS2Measurements.RemoveAll(p => p.Header.ReceiverTime < staleEpochs);
                }

                // find all of the ones we matched and remove them later to avoid collection mod exception
                List<MeasurementSet> toRemove = new List<MeasurementSet>();

                foreach (MeasurementSet ms2 in m_GNSS2Measurements)
                {
                    // Pairs by exact equality of the double receiver times; a receiver-2 set with
                    // no equal time on receiver 1 stays buffered for later arrivals.
                    MeasurementSet ms1 = m_GNSS1Measurements.Find(p => p.Header.ReceiverTime == ms2.Header.ReceiverTime);

                    // Once paired, both sets leave the buffers whether or not they meet the
                    // thresholds, so a rejected epoch is never retried.
                    if (ms1 != null)
                    {
                        SNRList list1 = new SNRList(ms1);
                        SNRList list2 = new SNRList(ms2);
                        // Both lists are filtered with the same predicates before counting, so the
                        // thresholds and the stored results see only the remaining entries.
                        list1.RemoveAll(list1.GPSL2NotE);
                        list1.RemoveAll(list1.GlonassL2NotC);
                        list2.RemoveAll(list2.GPSL2NotE);
                        list2.RemoveAll(list2.GlonassL2NotC);

                        // Each count is the number of receiver-2 entries that the named predicate
                        // matches against receiver 1's list for that signal.
                        SNRList list1GPSL1 = new SNRList(list2.FindAll(list2.GPSL1Matched(list1)));
                        SNRList list1GPSL2 = new SNRList(list2.FindAll(list2.GPSL2Matched(list1)));
                        SNRList list1GlonassL1 = new SNRList(list2.FindAll(list2.GlonassL1Matched(list1)));
                        SNRList list1GlonassL2 = new SNRList(list2.FindAll(list2.GlonassL2Matched(list1)));

                        // find any that match, 'and' the finds, keep looking until they are satisfied we found at least
                        // 1 match for each of the signals:
                        // GPS L1, GPS L2, Glonass L1, Glonass L2

                        if (list1GPSL1.Count >= GPSL1SVCount &&
                            list1GPSL2.Count >= GPSL2SVCount &&
                            list1GlonassL1.Count >= GlonassL1SVCount &&
                            list1GlonassL2.Count >= GlonassL2SVCount)
                        {
                            // The result time comes from the receiver-1 set, which equals the
                            // receiver-2 time because of the match above.
                            Results.Add(new MatchedSNRList(ms1.Header.ReceiverTime, list1, list2));
                            FireMeasurementRecorded(Results.Count);
                            // With EpochCount at 5, the fifth accepted epoch calls Completed;
                            // epochs that fail the thresholds are not counted.
                            if (Results.Count >= EpochCount)
                            {
                                Completed();
                            }
                        }
                        // found a match, remove it (optimization).
                        m_GNSS1Measurements.Remove(ms1);
                        // The receiver-1 set above can be removed at once because only the
                        // receiver-2 list is being enumerated.
                        toRemove.Add(ms2);
                    }
                    // else, we will keep looking for a match.
                }
                // remove matched measurements
                foreach (MeasurementSet ms in toRemove)
                {
                    m_GNSS2Measurements.Remove(ms);
                }
            }
        }
        #endregion
    }
}
