/*
 * Runs a timed recording and reports how it ended. Start arms the timer with Timeout milliseconds
 * and marks the run active. A timer tick (Timeout), Stop (Halted) or a subclass calling Completed
 * (Complete) ends the run; each of these calls Cleanup to clear the flag and disarm the timer,
 * then raises Finished. Both events are raised on thread-pool threads. SingleReceiverRecorder
 * feeds band reports from a TSIP2Controller into an SNRCollateList and completes once EpochCount
 * distinct readings are held.
 */
using System;
using System.Threading;

namespace Brimeto.LORVAREL.GNSS
{
    public class GNSSRecorder
    {
        private Timer m_Timer;
        private Boolean m_IsRunning;
        private DateTime m_StartTime;
        
        public GNSSRecorder()
        {
            Timeout = 120000; // Two minutes

            m_IsRunning = false;
            // The due time is Infinite, so the timer never fires until StartTimer re-arms it.
            m_Timer = new Timer(Timer_Tick, this, global::System.Threading.Timeout.Infinite, 60000);
   }

        /// <summary>
        /// Runs on a timer thread; like Stop, it does nothing once Completed or Stop has ended the
        /// run.
        /// </summary>
        private void Timer_Tick(Object state)
        {
            if (m_IsRunning)
            {
                Cleanup();
                FireFinished(GNSSRecorderFinishedEventArgs.ResultCode.Timeout);
            }
        }

        private void StartTimer()
        {
            // A negative Timeout leaves the timer disarmed, so only Stop or Completed can end the
            // run, and 0 makes it tick almost at once. The 60000 period matters only if a tick
            // left the timer armed, and Cleanup disarms it.
            if (this.Timeout >= 0)
            {
                m_Timer.Change(this.Timeout, 60000);
            }
            m_IsRunning = true;
            m_StartTime = DateTime.Now;
        }

        private void FinishedThread(Object obj)
        {
            GNSSRecorderFinishedEventArgs e = obj as GNSSRecorderFinishedEventArgs;
            // The handler list is read when the queued item runs, so a handler removed in the
            // meantime is not called.
            if (Finished != null)
            {
                Finished(this, e);
            }
        }

        /// <summary>
        /// Queued to the thread pool, so handlers run later on a pool thread rather than inside the
        /// caller, such as the band-info handler. The event data carries the time of the latest
        /// Start.
        /// </summary>
        private void FireFinished(GNSSRecorderFinishedEventArgs.ResultCode rc)
        {
            GNSSRecorderFinishedEventArgs e = new GNSSRecorderFinishedEventArgs(rc, m_StartTime);
            ThreadPool.QueueUserWorkItem(FinishedThread, e);
        }

        private void MeasurementRecordedThread(Object obj)
        {
            GNSSRecorderMeasurementRecordedEventArgs e = obj as GNSSRecorderMeasurementRecordedEventArgs;
            if (MeasurementRecorded != null)
            {
                MeasurementRecorded(this, e);
            }
        }

        /// <summary>
        /// This is also queued to the pool, which does not keep order, so handlers may see the
        /// counts of closely spaced readings out of sequence.
        /// </summary>
        protected void FireMeasurementRecorded(Int32 count)
        {
            GNSSRecorderMeasurementRecordedEventArgs e = new GNSSRecorderMeasurementRecordedEventArgs(count);
            ThreadPool.QueueUserWorkItem(MeasurementRecordedThread, e);
        }

        /// <summary>
        /// Acts only while running, so a second call from another ending path does nothing here.
        /// </summary>
        protected virtual void Cleanup()
        {
            if (m_IsRunning)
            {
                m_IsRunning = false;
                // Due time Infinite stops the timer.
                m_Timer.Change(global::System.Threading.Timeout.Infinite, global::System.Threading.Timeout.Infinite);
            }
        }

        public void Stop()
        {
            if (m_IsRunning)
            {
                Cleanup();
                FireFinished(GNSSRecorderFinishedEventArgs.ResultCode.Halted);
            }
        }

        public virtual void Start()
        {
            StartTimer();
        }

        /// <summary>
        /// Unlike Stop, this raises Complete without checking whether the run is still active.
        /// </summary>
        protected virtual void Completed()
        {
            Cleanup();
            FireFinished(GNSSRecorderFinishedEventArgs.ResultCode.Complete);
        }

        public Int32 Timeout { get; set; }

        public event EventHandler<GNSSRecorderFinishedEventArgs> Finished;
        public event EventHandler<GNSSRecorderMeasurementRecordedEventArgs> MeasurementRecorded;
    }

    public class SingleReceiverRecorder : GNSSRecorder
    {
        private TSIP2Controller m_TSIP2Controller;
        private SNRCollateList m_SNRList;

        /// <summary>
        /// Returns the list built by the latest Start; this is null before the first Start.
        /// </summary>
        public SNRCollateList GetResults()
        {
            return m_SNRList;
        }

        /// <summary>
        /// Defaults are GPS, SV 1, band LG1, a 30 s timeout and 10 readings. Set them before Start,
        /// which reads them.
        /// </summary>
        public SingleReceiverRecorder(TSIP2Controller tsip2Controller)
        {
            GNSSSystem = GNSS.System.GPS;
            SVID = 1;
            Band = AdvSVTrackingBandReport.TrackingBand.LG1;
            Timeout = 30000;
            EpochCount = 10;
            
            m_TSIP2Controller = tsip2Controller;
        }

        public override void Start()
        {
            // A fresh list for each run, built from the property values current at Start.
            m_SNRList = new SNRCollateList(GNSSSystem, SVID, Band);

            m_TSIP2Controller.BandInfoAvailable += new EventHandler<BandInfoEventArgs>(TSIP2Controller_BandInfoAvailable);
            base.Start();
        }

        private void TSIP2Controller_BandInfoAvailable(object sender, BandInfoEventArgs e)
        {
            // AddReading rejects other systems, bands and SVs and repeated receiver times, so the
            // count grows only with new epochs.
            if (m_SNRList.AddReading(e.Report))
            {
                FireMeasurementRecorded(m_SNRList.Count);
            }            

            // Completion unsubscribes this handler, so no readings arrive after the EpochCount-th
            // one.
            if (m_SNRList.Count == EpochCount)
            {
                Completed();
            }
        }

        protected override void Cleanup()
        {
            // A new delegate for the same instance method compares equal, so this removes the
            // earlier subscription. Removing a handler that is not subscribed does nothing, so any
            // ending path may call this.
            m_TSIP2Controller.BandInfoAvailable -= new EventHandler<BandInfoEventArgs>(TSIP2Controller_BandInfoAvailable);
            base.Cleanup();
        }

        public GNSS.System GNSSSystem { get; set; }
        public Byte SVID { get; set; }
        public AdvSVTrackingBandReport.TrackingBand Band { get; set; }
        public Int32 EpochCount { get; set; }
    }
}
