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
            foreach (int[] sv in svs) be.U8(sv[0], sv[0]).U16(sv[1]).U8(sv[2], 0);
            return Wire.Tsip2(0x95, 0x01, be.Bytes);
        }

        [Fact]
        public void SNRCollateListKeepsTrackedReadingsOnly()
        {
            SNRCollateList list = new SNRCollateList(GNSS.System.GPS, 9, AdvSVTrackingBandReport.TrackingBand.LG1);
            System.Func<byte[], AdvSVTrackingBandReport> report = f => new AdvSVTrackingBandReport(new TSIP2FrameEventArgs(Wire.Unframed(f)));

            Assert.True(list.AddReading(report(BandFrame(10, 1, 1, new[] { 9, 425, 0x01 }, new[] { 4, 300, 0x01 }))));
            Assert.False(list.AddReading(report(BandFrame(11, 1, 1, new[] { 9, 390, 0x00 }))));

            SNRCollate reading = Assert.Single(list);
            Assert.Equal(10f, reading.GPSTime);
            Assert.Equal(42.5f, reading.SNR);
        }

        [Fact]
        public void SingleReceiverRecorderCollectsItsSVUntilEpochCount()
        {
            using (TSIP2Tests.Receiver rx = new TSIP2Tests.Receiver(true))
            {
                Assert.True(Wire.Wait(rx.Configured, 8000));
                SingleReceiverRecorder recorder = new SingleReceiverRecorder(rx.Controller) { SVID = 9, EpochCount = 2, Timeout = 5000 };
                BlockingCollection<GNSSRecorderFinishedEventArgs> finished = new BlockingCollection<GNSSRecorderFinishedEventArgs>();
                BlockingCollection<int> recorded = new BlockingCollection<int>();
                recorder.Finished += (s, e) => finished.Add(e);
                recorder.MeasurementRecorded += (s, e) => recorded.Add(e.Count);
                recorder.Start();

                rx.Line.Feed(BandFrame(1, 1, 1, new[] { 9, 425, 1 }), BandFrame(2, 1, 2, new[] { 9, 300, 1 }), BandFrame(3, 3, 1, new[] { 9, 300, 1 }),
                    BandFrame(4, 1, 1, new[] { 9, 300, 0 }), BandFrame(5, 1, 1, new[] { 4, 300, 1 }), BandFrame(6, 1, 1, new[] { 9, 405, 1 }));

                Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Complete, Wire.Wait(finished).Result);
                SNRCollateList results = recorder.GetResults();
                Assert.Equal(new[] { 1f, 6f }, results.Select(r => r.GPSTime));
                Assert.Equal(41.5f, results.AverageSNR);
                Assert.Equal(new[] { 1, 2 }, new[] { Wire.Wait(recorded), Wire.Wait(recorded) }.OrderBy(c => c));
            }
        }

        [Fact]
        public void RecorderEndsInTimeoutOrHalted()
        {
            TSIP2Controller controller = new TSIP2Controller(new TSIP2Handler("rx", new MemoryStream()));
            BlockingCollection<GNSSRecorderFinishedEventArgs.ResultCode> finished = new BlockingCollection<GNSSRecorderFinishedEventArgs.ResultCode>();
            SingleReceiverRecorder recorder = new SingleReceiverRecorder(controller) { Timeout = 200 };
            recorder.Finished += (s, e) => finished.Add(e.Result);

            recorder.Start();
            Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Timeout, Wire.Wait(finished));
            recorder.Timeout = 5000;
            recorder.Start();
            recorder.Stop();
            Assert.Equal(GNSSRecorderFinishedEventArgs.ResultCode.Halted, Wire.Wait(finished));
            Assert.False(finished.TryTake(out _, 300));
        }
    }
}
