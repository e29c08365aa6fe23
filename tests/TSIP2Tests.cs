using System.Collections.Concurrent;
using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class TSIP2Tests
    {
        /// <summary>
        /// A measurement header (post receiver-time layout) announcing one message, and that
        /// message with one GPS SV and one L1 C/A block.
        /// </summary>
        internal static byte[][] Epoch(long time, int svid, int snrTenths)
        {
            byte[] header = new Wire.BE().U16(2100).U32(time).F32(0.25f).U8(1, 1, 0).Bytes;
            byte[] message = new Wire.BE().U16(2100).U8(0).U32(time).U8(1)
                .U8(0, svid, 0, 3, 1).U16(45).U16(120).U8(0)
                .U8(0, 0).U16(snrTenths).F64(0.07).F64(1234.5).F32(-2.5f).U8(0, 0).Bytes;
            return new[] { Wire.Tsip2(0x6F, 0x20, header), Wire.Tsip2(0x6F, 0x21, message) };
        }

        [Fact]
        public void HandlerDecodesReportsAndJoinsMeasurementMessages()
        {
            using (DeviceStream line = new DeviceStream())
            {
                TSIP2Handler handler = new TSIP2Handler("rx", line);
                BlockingCollection<TSIP2InPacket> packets = new BlockingCollection<TSIP2InPacket>();
                BlockingCollection<MeasurementSet> sets = new BlockingCollection<MeasurementSet>();
                handler.TSIP2PacketAvailable += (s, e) => packets.Add(e.Packet);
                handler.MeasurementAvailable += (s, e) => sets.Add(e.GNSSMeasurementSet);
                handler.Start();

                line.Feed(Wire.Tsip2(0x4B, 0xFF, 0x5A, 0x20, 0x03));
                line.Feed(Epoch(86400, 7, 452));

                MachineIdStatusReport mid = Assert.IsType<MachineIdStatusReport>(Wire.Wait(packets));
                Assert.Equal(0x5A, mid.MachineID);
                Assert.Equal(0x20, mid.Status1);
                Assert.Equal(0x03, mid.Status2);
                Assert.True(mid.SecondaryAntenna);

                MeasurementSet ms = Wire.Wait(sets);
                Assert.Equal(2100, ms.Header.WeekNumber);
                Assert.Equal(86400.0, ms.Header.ReceiverTime);
                Measurement m = Assert.Single(ms.Measurements);
                Assert.Equal(7, m.SVID);
                Assert.Equal(GNSS.System.GPS, m.SVType);
                Assert.Equal(45, m.Elevation);
                Block b = Assert.Single(m.Blocks);
                Assert.Equal(GNSS.Frequency.L1, b.Type);
                Assert.Equal(45.2f, b.SNR);
                Assert.Equal(0.07, b.Pseudorange);
                Assert.Equal(-2.5f, b.Doppler);
                handler.Stop();
            }
        }
    }
}
