/*
 * Tests DCOL decoding and framing. It covers DCOLHandler raising RETSVDATA replies and joining
 * RAWDATA pages into MeasurementSets, MeasurementSet's decoding of signed and scaled record
 * fields, and DCOLOutputFramer's limit on data length. Frames go in through DeviceStream.Feed, and
 * results are taken from the handler's events through blocking collections with timeouts, since
 * the events are raised off the test thread.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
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
            // The second byte packs the page number into the high nibble and the total into the
            // low one: page 2 of 2 gives 0x22.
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

                // Sub-type 3 and PRN 1; the event's Data holds only the bytes after them.
                line.Feed(Wire.Dcol(0x55, new byte[] { 3, 1, 0xAA, 0xBB }));
                byte[] record = Wire.Record6(5000,
                    Wire.Sv(GNSS.System.GPS, 12, 40, new[] { 0, 0, 480 }, new[] { 1, 2, 400 }),
                    Wire.Sv(GNSS.System.GLONASS, 3, 20, new[] { 0, 0, 350 }));
                int half = record.Length / 2;
                // Page 2 arrives before page 1, and the record is still joined by page number.
                line.Feed(Page(2, 2, 9, record.Skip(half).ToArray()), Page(1, 2, 9, record.Take(half).ToArray()));

                RETSVDATAEventArgs reply = Wire.Wait(replies);
                Assert.Equal(3, reply.SubType);
                Assert.Equal(1, reply.PRN);
                Assert.Equal(new byte[] { 0xAA, 0xBB }, reply.Data);

                MeasurementSet ms = Wire.Wait(sets);
                Assert.Equal(5000.0, ms.Header.ReceiverTime);
                Assert.Equal(new byte[] { 12, 3 }, ms.Measurements.Select(m => m.SVID));
                Block l2 = ms.Measurements[0].Blocks[1];
                // The GPS L2 block tracks signal E.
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
                // Splits the record after ten bytes, giving a two-page epoch.
                byte[] first = record.Take(10).ToArray(), second = record.Skip(10).ToArray();
                // A page with a total of 0 is passed over; page 1 of an epoch whose page 2 was
                // lost gives way to page 1 of the next.
                line.Feed(Page(1, 0, 3, first), Page(1, 2, 4, Wire.Record6(6000).Take(10).ToArray()));
                // Page 1 is sent twice, and the second copy adds nothing.
                line.Feed(Page(1, 2, 4, first), Page(1, 2, 4, first));
                MeasurementSet ms;
                // No set is raised while page 2 is missing.
                Assert.False(sets.TryTake(out ms, 300));
                line.Feed(Page(2, 2, 4, second));
                ms = Wire.Wait(sets);
                Assert.Equal(7000.0, ms.Header.ReceiverTime);
                Assert.Equal(4, Assert.Single(ms.Measurements).SVID);
                // A repeat of page 2 after the set was raised does not raise it again.
                line.Feed(Page(2, 2, 4, second));
                Assert.False(sets.TryTake(out ms, 300));

                // Sub-type 2 raises nothing, and sub-type 12 is raised.
                line.Feed(Wire.Dcol(0x55, new byte[] { 2, 1, 0 }), Wire.Dcol(0x55, new byte[] { 12, 1, 0 }));
                Assert.Equal(12, Wire.Wait(replies));
                Assert.False(replies.TryTake(out _, 200));

                // Sub-type, PRN and the third argument go out in that order as the data of a 0x54
                // frame.
                handler.GETSVDATA(7, 5, 0);
                Assert.Equal(Wire.Dcol(0x54, new byte[] { 7, 5, 0 }), line.Written);
                handler.Stop();
            }
        }

        [Fact]
        public void RawdataSignedFieldsTakeTheirSignFromTheTopBit()
        {
            // Clock offset 0x100000; GPS 6 block 0: phase 2^44, Doppler 0x113000; block 1: phase
            // -65536, Doppler -768, a difference of 0 extended by the byte 0x10 (0x100000).
            byte[] record = new Wire.BE().U8(0).U16(2100).U32(100).U24(0x100000).U8(1, 0).U8(1)
                .U8(64, 6, 0, 1, 2, 40, 10, 0)
                .U8(64, 0, 0).U16(450).U32(2560000000L).U48(1L << 44).U8(0, 0x04).U24(0x113000)
                .U8(64, 1, 2).U16(400).U16(0).U48(-65536L).U8(0, 0x84, 0x01).U24(-768).U8(0x10).Bytes;
            MeasurementSet ms = new MeasurementSet("signs");
            ms.Decode(new DCOLData(record));

            // The top bit of 0x100000 in 24 bits is clear, so the offset stays positive: 1048576.
            Assert.Equal(1048576f, ms.Header.ClockOffset);
            Block[] blocks = ms.Measurements[0].Blocks.ToArray();
            // The expected values are the raw fields scaled: phase 2^44 / 32768 = 536870912,
            // Doppler 0x113000 = 1126400 / 256 = 4400, range 2560000000 / 128 = 20000000.
            Assert.Equal(new object[] { 536870912.0, 4400f, 20000000.0 }, new object[] { blocks[0].CarrierPhase, blocks[0].Doppler, blocks[0].Pseudorange });
            // -65536 / 32768 = -2 and -768 / 256 = -3; the extended difference 0x100000 / 256 =
            // 4096 is added to the first block's 20000000.
            Assert.Equal(new object[] { -2.0, -3f, 20004096.0 }, new object[] { blocks[1].CarrierPhase, blocks[1].Doppler, blocks[1].Pseudorange });
        }

        [Fact]
        public void FramerTakesAtMostTheDataMaximum()
        {
            DCOLOutputFramer framer = new DCOLOutputFramer();
            // 255 is the most that a single length byte can count.
            for (int i = 0; i < 255; i++) framer.AppendByte(0x41);
            Assert.True(framer.PrepareForTransmission(0, 0x57));
            MemoryStream sent = new MemoryStream();
            framer.Write(sent);
            List<byte[]> packets;
            // Decoding what was written gives back exactly one frame, of type 0x57, the second
            // argument.
            Assert.True(new DCOLDecoder().DecodeBytes(sent.ToArray(), 0, (int)sent.Length, out packets));
            Assert.Equal(Wire.Dcol(0x57, Enumerable.Repeat((byte)0x41, 255).ToArray()), Assert.Single(packets));

            // A 256th byte makes PrepareForTransmission return false.
            framer.AppendByte(0x41);
            Assert.False(framer.PrepareForTransmission(0, 0x57));
        }
    }
}
