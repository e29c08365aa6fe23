/*
 * Tests the recorders that collect GNSS readings. SNRCollateList and SingleReceiverRecorder work
 * on TSIP2 band reports, while SimpleMeasurementRecorder and DualReceiverRecorderEx work on pairs
 * of DCOL measurement sets. Frames are fed into DeviceStream lines, and results arrive on the
 * recorders' events. The tests gather those events in BlockingCollections and take them with
 * Wire.Wait. Pair runs two DCOL handlers, and its Send blocks until the set has been handled, so
 * the recorder sees epochs in the order they were sent.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class RecorderTests
    {
        /// <summary>
        /// A 0x95/0x01 band report frame: sequence, SV count, receiver time, system (1 GPS, 3
        /// GLONASS), signal (1 L1, 2 L2), reserved, then per SV {PRN, level in tenths, flag} as
        /// channel, PRN, level, flag, reserved.
        /// </summary>
        internal static byte[] BandFrame(float time, int system, int signal, params int[][] svs)
        {
            Wire.BE be = new Wire.BE().U8(1, svs.Length).F32(time).U8(system, signal, 0);
            // The channel byte repeats the PRN.
            foreach (int[] sv in svs) be.U8(sv[0], sv[0]).U16(sv[1]).U8(sv[2], 0);
            return Wire.Tsip2(0x95, 0x01, be.Bytes);
        }

        [Fact]
        public void SNRCollateListKeepsTrackedReadingsOnly()
        {
            SNRCollateList list = new SNRCollateList(GNSS.System.GPS, 9, AdvSVTrackingBandReport.TrackingBand.LG1);
            System.Func<byte[], AdvSVTrackingBandReport> report = f => new AdvSVTrackingBandReport(new TSIP2FrameEventArgs(Wire.Unframed(f)));

            // A true result means the reading was stored: SV 9 with flag 1 at time 10. SV 4 in the
            // same frame is ignored.
            Assert.True(list.AddReading(report(BandFrame(10, 1, 1, new[] { 9, 425, 0x01 }, new[] { 4, 300, 0x01 }))));
            // A reading with flag 0 is refused, so nothing is added.
            Assert.False(list.AddReading(report(BandFrame(11, 1, 1, new[] { 9, 390, 0x00 }))));

            SNRCollate reading = Assert.Single(list);
            Assert.Equal(10f, reading.GPSTime);
            // A level of 425 tenths gives an SNR of 42.5.
            Assert.Equal(42.5f, reading.SNR);
        }

        [Fact]
        public void SingleReceiverRecorderCollectsItsSVUntilEpochCount()
        {
            using (TSIP2Tests.Receiver rx = new TSIP2Tests.Receiver(true))
            {
                // Waits up to 8 seconds for the receiver to be configured before recording starts.
                Assert.True(Wire.Wait(rx.Configured, 8000));
                SingleReceiverRecorder recorder = new SingleReceiverRecorder(rx.Controller) { SVID = 9, EpochCount = 2, Timeout = 5000 };
                BlockingCollection<GNSSRecorderFinishedEventArgs> finished = new BlockingCollection<GNSSRecorderFinishedEventArgs>();
                BlockingCollection<int> recorded = new BlockingCollection<int>();
                recorder.Finished += (s, e) => finished.Add(e);
                recorder.MeasurementRecorded += (s, e) => recorded.Add(e.Count);
                recorder.Start();

                // Only times 1 and 6 fit. Time 2 is on band 2, time 3 is GLONASS, time 4 has flag
                // 0, and time 5 is SV 4. With EpochCount 2, the second fitting frame completes the
                // recording.
                rx.Line.Feed(BandFrame(1, 1, 1, new[] { 9, 425, 1 }), BandFrame(2, 1, 2, new[] { 9, 300, 1 }), BandFrame(3, 3, 1, new[] { 9, 300, 1 }),
                    BandFrame(4, 1, 1, new[] { 9, 300, 0 }), BandFrame(5, 1, 1, new[] { 4, 300, 1 }), BandFrame(6, 1, 1, new[] { 9, 405, 1 }));

                Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Complete, Wire.Wait(finished).Result);
                SNRCollateList results = recorder.GetResults();
                Assert.Equal(new[] { 1f, 6f }, results.Select(r => r.GPSTime));
                // The average of 42.5 and 40.5 is 41.5.
                Assert.Equal(41.5f, results.AverageSNR);
                // The event counts are sorted, so their arrival order does not matter.
                Assert.Equal(new[] { 1, 2 }, new[] { Wire.Wait(recorded), Wire.Wait(recorded) }.OrderBy(c => c));
            }
        }

        [Fact]
        public void RecorderEndsInTimeoutOrHalted()
        {
            // Nothing can arrive from an empty MemoryStream, so the first run can only end in
            // Timeout.
            TSIP2Controller controller = new TSIP2Controller(new TSIP2Handler("rx", new MemoryStream()));
            BlockingCollection<GNSSRecorderFinishedEventArgs.ResultCode> finished = new BlockingCollection<GNSSRecorderFinishedEventArgs.ResultCode>();
            SingleReceiverRecorder recorder = new SingleReceiverRecorder(controller) { Timeout = 200 };
            recorder.Finished += (s, e) => finished.Add(e.Result);

            recorder.Start();
            Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Timeout, Wire.Wait(finished));
            // With a longer timeout, Start followed at once by Stop must give Halted, and no
            // further result may follow within 300 ms.
            recorder.Timeout = 5000;
            recorder.Start();
            recorder.Stop();
            Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Halted, Wire.Wait(finished));
            Assert.False(finished.TryTake(out _, 300));
        }

        /// <summary>Two DCOL receivers played by the test, each sending single-page records.</summary>
        class Pair : IDisposable
        {
            public readonly DeviceStream[] Lines = { new DeviceStream(true), new DeviceStream(true) };
            public readonly DCOLHandler[] Handlers = new DCOLHandler[2];
            /// <summary>
            /// Receiver times of the sets the handlers have passed on, taken one by one in Send.
            /// </summary>
            readonly BlockingCollection<double> m_Handled = new BlockingCollection<double>();

            public Pair()
            {
                for (int i = 0; i < 2; i++)
                {
                    Handlers[i] = new DCOLHandler(i == 0 ? "ref" : "test", Lines[i]);
                    Handlers[i].Start();
                }
            }

            /// <summary>Subscribed after the recorder, so Send returns once the recorder has the set.</summary>
            public void Follow()
            {
                foreach (DCOLHandler h in Handlers) h.MeasurementAvailable += (s, e) => m_Handled.Add(e.GNSSMeasurementSet.Header.ReceiverTime);
            }

            public void Send(int receiver, long time, params byte[][] svs)
            {
                // Sends one single-page record for the given time, then checks that the next
                // handled set has that receiver time.
                Lines[receiver].Feed(DCOLTests.Page(1, 1, (int)(time % 200), Wire.Record6(time, svs)));
                Assert.Equal(time, Wire.Wait(m_Handled));
            }

            public void Dispose()
            {
                // Each handler is stopped before its line is disposed.
                for (int i = 0; i < 2; i++)
                {
                    Handlers[i].Stop();
                    Lines[i].Dispose();
                }
            }
        }

        [Fact]
        public void SimpleRecorderPairsEpochsOfEqualTimeAndDropsStaleOnes()
        {
            using (Pair pair = new Pair())
            {
                SimpleMeasurementRecorder recorder = new SimpleMeasurementRecorder(pair.Handlers[0], pair.Handlers[1]);
                BlockingCollection<EpochComparisonEventArgs> pairs = new BlockingCollection<EpochComparisonEventArgs>();
                recorder.EpochComparisonAvailable += (s, e) => pairs.Add(e);
                recorder.Start();
                pair.Follow();

                pair.Send(0, 1000);
                pair.Send(1, 1000);
                EpochComparisonEventArgs first = Wire.Wait(pairs);
                Assert.Equal(new object[] { "ref", "test", 1000.0, 1000.0 }, new object[] { first.MeasurementSet1.Tag, first.MeasurementSet2.Tag, first.MeasurementSet1.Header.ReceiverTime, first.MeasurementSet2.Header.ReceiverTime });

                // The reference's 6000 replaces its 2000 before the test side catches up. The
                // test's 2000 therefore finds no partner, and only 6000 is paired.
                pair.Send(0, 2000);
                pair.Send(0, 6000);
                pair.Send(1, 2000);
                pair.Send(1, 6000);
                Assert.Equal(6000.0, Wire.Wait(pairs).MeasurementSet1.Header.ReceiverTime);
                Assert.Empty(pairs);
                recorder.Stop();
            }
        }

        [Fact]
        public void DualRecorderKeepsMatchedEpochsThatMeetTheSVCounts()
        {
            byte[] gps = Wire.Sv(GNSS.System.GPS, 5, 30, new[] { 0, 0, 450 }, new[] { 1, 2, 400 }, new[] { 1, 5, 420 });
            byte[] glonass = Wire.Sv(GNSS.System.GLONASS, 2, 40, new[] { 0, 0, 440 }, new[] { 1, 0, 390 });
            using (Pair pair = new Pair())
            {
                DualReceiverRecorderEx recorder = new DualReceiverRecorderEx(pair.Handlers[0], pair.Handlers[1]) { EpochCount = 2 };
                BlockingCollection<SNRList> firsts = new BlockingCollection<SNRList>();
                BlockingCollection<GNSSRecorderFinishedEventArgs.ResultCode> finished = new BlockingCollection<GNSSRecorderFinishedEventArgs.ResultCode>();
                recorder.FirstReferenceMeasurement += (s, e) => firsts.Add(e.ReferenceSNRList);
                recorder.Finished += (s, e) => finished.Add(e.Result);
                recorder.Start();
                pair.Follow();

                pair.Send(0, 100, gps, glonass);
                // The first reference set gives one SNR entry per block: 3 for GPS plus 2 for
                // GLONASS is 5.
                Assert.Equal(5, Wire.Wait(firsts).Count);
                pair.Send(1, 100, gps, glonass);
                pair.Send(0, 101, gps, glonass);
                // Epoch 101's test set has only the GPS SV. It is left out of the results, and the
                // run is still unfinished 200 ms later.
                pair.Send(1, 101, gps);
                Assert.False(finished.TryTake(out _, 200));
                pair.Send(0, 102, gps, glonass);
                pair.Send(1, 102, gps, glonass);

                Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Complete, Wire.Wait(finished));
                Assert.Equal(new[] { 100.0, 102.0 }, recorder.Results.Select(r => r.Epoch));
                // The stored lists hold 4 entries, against the 5 blocks each set carries.
                Assert.Equal(4, recorder.Results[0].RefSNRList.Count);
                Assert.Equal(4, recorder.Results[1].TestSNRList.Count);
                // FirstReferenceMeasurement fired only once across the three epochs.
                Assert.Empty(firsts);

                // A restart stopped at once reports Halted.
                recorder.Start();
                recorder.Stop();
                Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Halted, Wire.Wait(finished));
            }
        }
    }
}
