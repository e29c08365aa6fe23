using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class RecorderTests
    {
        /// <summary>
        /// A 0x95/0x01 band report: sequence, SV count, receiver time, system (1 GPS, 3 GLONASS),
        /// signal (1 L1, 2 L2), reserved, then per SV channel, PRN, level in tenths, flag, reserved.
        /// </summary>
        internal static AdvSVTrackingBandReport BandReport(float time, int system, int signal, params int[][] svs)
        {
            Wire.BE be = new Wire.BE().U8(1, svs.Length).F32(time).U8(system, signal, 0);
            foreach (int[] sv in svs) be.U8(sv[0], sv[0]).U16(sv[1]).U8(sv[2], 0);
            return new AdvSVTrackingBandReport(new TSIP2FrameEventArgs(Wire.Unframed(Wire.Tsip2(0x95, 0x01, be.Bytes))));
        }

        [Fact]
        public void SNRCollateListKeepsTrackedReadingsOnly()
        {
            SNRCollateList list = new SNRCollateList(GNSS.System.GPS, 9, AdvSVTrackingBandReport.TrackingBand.LG1);

            Assert.True(list.AddReading(BandReport(10, 1, 1, new[] { 9, 425, 0x01 }, new[] { 4, 300, 0x01 })));
            Assert.False(list.AddReading(BandReport(11, 1, 1, new[] { 9, 390, 0x00 })));

            SNRCollate reading = Assert.Single(list);
            Assert.Equal(10f, reading.GPSTime);
            Assert.Equal(42.5f, reading.SNR);
        }
    }
}
