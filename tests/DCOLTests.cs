using System.Collections.Concurrent;
using System.Linq;
using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class DCOLTests
    {
        /// <summary>The RAWDATA data bytes of one page: record 6, page/total, reply, flags, part.</summary>
        internal static byte[] Page(int page, int total, int reply, byte[] part)
        {
            return Wire.Dcol(0x57, new byte[] { 6, (byte)(page << 4 | total), (byte)reply, 0 }.Concat(part).ToArray());
        }

        [Fact]
        public void HandlerRaisesRetsvdataAndJoinsRawdataPages()
        {
            using (DeviceStream line = new DeviceStream(true))
            {
                DCOLHandler handler = new DCOLHandler("base", line);
                BlockingCollection<RETSVDATAEventArgs> replies = new BlockingCollection<RETSVDATAEventArgs>();
                BlockingCollection<MeasurementSet> sets = new BlockingCollection<MeasurementSet>();
                handler.RETSVDATA += (s, e) => replies.Add(e);
                handler.MeasurementAvailable += (s, e) => sets.Add(e.GNSSMeasurementSet);
                handler.Start();

                line.Feed(Wire.Dcol(0x55, new byte[] { 3, 1, 0xAA, 0xBB }));
                byte[] record = Wire.Record6(5000,
                    Wire.Sv(GNSS.System.GPS, 12, 40, new[] { 0, 0, 480 }, new[] { 1, 2, 400 }),
                    Wire.Sv(GNSS.System.GLONASS, 3, 20, new[] { 0, 0, 350 }));
                int half = record.Length / 2;
                line.Feed(Page(2, 2, 9, record.Skip(half).ToArray()), Page(1, 2, 9, record.Take(half).ToArray()));

                RETSVDATAEventArgs reply = Wire.Wait(replies);
                Assert.Equal(3, reply.SubType);
                Assert.Equal(1, reply.PRN);
                Assert.Equal(new byte[] { 0xAA, 0xBB }, reply.Data);

                MeasurementSet ms = Wire.Wait(sets);
                Assert.Equal(5000.0, ms.Header.ReceiverTime);
                Assert.Equal(new byte[] { 12, 3 }, ms.Measurements.Select(m => m.SVID));
                Block l2 = ms.Measurements[0].Blocks[1];
                Assert.Equal(GNSS.Frequency.L2, l2.Type);
                Assert.Equal(GNSS.Signal.E, l2.TrackType);
                Assert.Equal(40.0f, l2.SNR);
                Assert.Equal(20000002.0, l2.Pseudorange);
                Assert.Equal(new object[] { 20000000.0, 3.0f, 2.0 }, new object[] { ms.Measurements[0].Blocks[0].Pseudorange, l2.Doppler, l2.CarrierPhase });
                Assert.Equal(35.0f, ms.Measurements[1].Blocks[0].SNR);
                handler.Stop();
            }
        }

        [Fact]
        public void HandlerKeepsEachPageOnceAndRaisesSupportedRepliesOnly()
        {
            using (DeviceStream line = new DeviceStream(true))
            {
                DCOLHandler handler = new DCOLHandler("base", line);
                BlockingCollection<byte> replies = new BlockingCollection<byte>();
                BlockingCollection<MeasurementSet> sets = new BlockingCollection<MeasurementSet>();
                handler.RETSVDATA += (s, e) => replies.Add(e.SubType);
                handler.MeasurementAvailable += (s, e) => sets.Add(e.GNSSMeasurementSet);
                handler.Start();

                byte[] record = Wire.Record6(7000, Wire.Sv(GNSS.System.GPS, 4, 30, new[] { 0, 0, 450 }));
                byte[] first = record.Take(10).ToArray(), second = record.Skip(10).ToArray();
                line.Feed(Page(1, 2, 4, first), Page(1, 2, 4, first));
                MeasurementSet ms;
                Assert.False(sets.TryTake(out ms, 300));
                line.Feed(Page(2, 2, 4, second));
                Assert.Equal(4, Assert.Single(Wire.Wait(sets).Measurements).SVID);
                line.Feed(Page(2, 2, 4, second));
                Assert.False(sets.TryTake(out ms, 300));

                line.Feed(Wire.Dcol(0x55, new byte[] { 2, 1, 0 }), Wire.Dcol(0x55, new byte[] { 12, 1, 0 }));
                Assert.Equal(12, Wire.Wait(replies));
                Assert.False(replies.TryTake(out _, 200));

                handler.GETSVDATA(7, 5, 0);
                Assert.Equal(Wire.Dcol(0x54, new byte[] { 7, 5, 0 }), line.Written);
                handler.Stop();
            }
        }
    }
}
