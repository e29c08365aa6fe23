/*
 * Exercises the TSIP2 handler and controller against a scripted DeviceStream. Frames built with
 * Wire are fed in as the receiver's output, and the test checks either the handler's events or the
 * bytes it writes. The handler tests join a measurement header (0x6F/0x20) with its messages
 * (0x6F/0x21) into one MeasurementSet, and decode single reports through TSIP2InPacket.Decode. The
 * controller tests use the Receiver class, whose Reply callback answers each written command, to
 * trace configuration and the retries against a silent line. Several tests set the process-wide
 * flag Defines.IsPostReceiverTimeProtocolChanges, which chooses whether receiver time is a 32-bit
 * integer or a 64-bit double.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            // Header payload: week 2100, receiver time as a 32-bit integer (the post layout),
            // clock offset 0.25, then bytes 1, 1, 0. It is shorter than the header in
            // MeasurementSetReadsEitherReceiverTimeLayout, which goes on with a time offset and a
            // RAIM byte.
            byte[] header = new Wire.BE().U16(2100).U32(time).F32(0.25f).U8(1, 1, 0).Bytes;
            // One message: week, byte 0, the same time and one SV. The SV has the given SVID,
            // system code 0 (GPS), channel 3 and one block, with elevation 45 and azimuth 120. Its
            // block is type 0 (L1) with SNR in tenths, pseudorange 0.07, carrier phase 1234.5 and
            // Doppler -2.5.
            byte[] message = new Wire.BE().U16(2100).U8(0).U32(time).U8(1)
                .U8(0, svid, 0, 3, 1).U16(45).U16(120).U8(0)
                .U8(0, 0).U16(snrTenths).F64(0.07).F64(1234.5).F32(-2.5f).U8(0, 0).Bytes;
            // Two frames, so Feed queues them as two chunks; a Read never returns bytes of two
            // chunks at once, so the handler must join them across reads.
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
                // Events arrive off the test thread, so each is queued into a BlockingCollection
                // that Wire.Wait drains with a timeout.
                handler.TSIP2PacketAvailable += (s, e) => packets.Add(e.Packet);
                handler.MeasurementAvailable += (s, e) => sets.Add(e.GNSSMeasurementSet);
                handler.Start();

                // Health report 0x4B/0xFF: machine ID 0x5A, Status1 0x20, Status2 0x03, from which
                // the test expects SecondaryAntenna to be set.
                line.Feed(Wire.Tsip2(0x4B, 0xFF, 0x5A, 0x20, 0x03));
                line.Feed(Epoch(86400, 7, 452));

                // This report was fed before the epoch, so it is expected as the first packet
                // taken.
                MachineIdStatusReport mid = Assert.IsType<MachineIdStatusReport>(Wire.Wait(packets));
                Assert.Equal(0x5A, mid.MachineID);
                Assert.Equal(0x20, mid.Status1);
                Assert.Equal(0x03, mid.Status2);
                Assert.True(mid.SecondaryAntenna);

                // A set is expected once the header and its one announced message have both
                // arrived.
                MeasurementSet ms = Wire.Wait(sets);
                Assert.Equal(2100, ms.Header.WeekNumber);
                Assert.Equal(86400.0, ms.Header.ReceiverTime);
                Measurement m = Assert.Single(ms.Measurements);
                Assert.Equal(7, m.SVID);
                Assert.Equal(GNSS.System.GPS, m.SVType);
                Assert.Equal(45, m.Elevation);
                Block b = Assert.Single(m.Blocks);
                Assert.Equal(GNSS.Frequency.L1, b.Type);
                // SNR is sent in tenths: 452 reads as 45.2.
                Assert.Equal(45.2f, b.SNR);
                Assert.Equal(0.07, b.Pseudorange);
                Assert.Equal(-2.5f, b.Doppler);
                handler.Stop();
            }
        }

        /// <summary>
        /// Writes receiver time in the layout the flag selects. The post layout gives a 32-bit
        /// whole-second count (7200 becomes 0x00001C20); otherwise it is a big-endian double.
        /// </summary>
        static Wire.BE Time(Wire.BE be, bool post, double time)
        {
            return post ? be.U32((long)time) : be.F64(time);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MeasurementSetReadsEitherReceiverTimeLayout(bool post)
        {
            // Header: week 2101, time, clock offset 0.5, bytes 2, 2, 0x92, 0x05, time offset 1.5
            // and RAIM byte 7. The assertions expect NumberSVs 2 and FlagsEx 0x05.
            byte[] header = Time(new Wire.BE().U16(2101), post, 7200).F32(0.5f).U8(2, 2, 0x92, 0x05).F32(1.5f).U8(7).Bytes;
            // Message 0 holds GLONASS (system code 2) SVID 3 on channel 4, whose flags byte 0x81
            // is followed by four more bytes. Its one block is type 1, read as L2, with SNR 300
            // tenths. Its tail 1, 0x80, 0x80, 0x33 is expected as CycleSlipCount 1, FlagsEx 0x80
            // and FlagsEx2 0x33.
            byte[] glonass = Time(new Wire.BE().U16(2101).U8(0), post, 7200).U8(1)
                .U8(0, 3, 2, 4, 1).U16(10).U16(200).U8(0x81, 0x00, 9, 9, 9)
                .U8(1, 0).U16(300).F64(0.02).F64(-5.5).F32(1.25f).U8(1, 0x80, 0x80, 0x33).Bytes;
            // Message 1 is GPS SV 8, whose SNR field of 400 tenths the assertions expect to read
            // as 0. This same frame is also fed once before any header.
            byte[] gps = Time(new Wire.BE().U16(2101).U8(1), post, 7200).U8(1)
                .U8(0, 8, 0, 5, 1).U16(70).U16(15).U8(0)
                .U8(0, 0).U16(400).F64(0.03).F64(2.5).F32(0f).U8(0, 0x08).Bytes;
            // The flag is process-wide, so its earlier value is kept and put back in finally
            // whatever the assertions do.
            bool before = Defines.IsPostReceiverTimeProtocolChanges;
            Defines.IsPostReceiverTimeProtocolChanges = post;
            try
            {
                using (DeviceStream line = new DeviceStream())
                {
                    TSIP2Handler handler = new TSIP2Handler("rx", line);
                    BlockingCollection<MeasurementSet> sets = new BlockingCollection<MeasurementSet>();
                    handler.MeasurementAvailable += (s, e) => sets.Add(e.GNSSMeasurementSet);
                    handler.Start();

                    // The leading GPS message comes with no header and must not yield a set. The
                    // header then announces two messages, and the GLONASS and GPS frames after it
                    // complete the set.
                    line.Feed(Wire.Tsip2(0x6F, 0x21, gps), Wire.Tsip2(0x6F, 0x20, header), Wire.Tsip2(0x6F, 0x21, glonass), Wire.Tsip2(0x6F, 0x21, gps));

                    MeasurementSet ms = Wire.Wait(sets);
                    // Fields of different types are compared as object arrays, so each expected
                    // value is boxed with the field's exact type; a boxed int never equals a boxed
                    // ushort.
                    Assert.Equal(new object[] { (ushort)2101, 7200.0, 0.5f, (byte)2, (byte)0x05, 1.5f, (byte)7 },
                                 new object[] { ms.Header.WeekNumber, ms.Header.ReceiverTime, ms.Header.ClockOffset, ms.Header.NumberSVs, ms.Header.FlagsEx, ms.Header.GPSGLONASSTimeOffset, ms.Header.RAIMInfo });
                    Assert.Equal(2, ms.Measurements.Count);
                    // Measurements keep message order, so the GLONASS SV from message 0 comes
                    // first.
                    Measurement r = ms.Measurements[0];
                    Assert.Equal(new object[] { (byte)3, GNSS.System.GLONASS, (byte)4, (short)10, (short)200 }, new object[] { r.SVID, r.SVType, r.SVChannel, r.Elevation, r.Azimuth });
                    Block b = Assert.Single(r.Blocks);
                    Assert.Equal(new object[] { GNSS.Frequency.L2, 30.0f, 0.02, -5.5, 1.25f, (byte)1, (byte)0x80, (byte)0x33 },
                                 new object[] { b.Type, b.SNR, b.Pseudorange, b.CarrierPhase, b.Doppler, b.CycleSlipCount, b.FlagsEx, b.FlagsEx2 });
                    Assert.Equal(8, ms.Measurements[1].SVID);
                    Assert.Equal(0f, ms.Measurements[1].Blocks[0].SNR);
                    // No second set may follow within 300 ms, which shows the orphan message fed
                    // before the header was dropped.
                    Assert.False(sets.TryTake(out ms, 300));
                    handler.Stop();
                }
            }
            finally
            {
                Defines.IsPostReceiverTimeProtocolChanges = before;
            }
        }

        /// <summary>
        /// Decodes one report with no handler. The frame is built, stripped of its start and end
        /// markers and unstuffed as the decoders receive it, and a false result from Decode becomes
        /// null.
        /// </summary>
        static TSIP2InPacket Report(int id, int sub, byte[] payload)
        {
            TSIP2InPacket packet;
            return TSIP2InPacket.Decode(new TSIP2FrameEventArgs(Wire.Unframed(Wire.Tsip2(id, sub, payload))), out packet) ? packet : null;
        }

        [Fact]
        public void ReportsGiveTheirFields()
        {
            // Payload bytes 5 and 6 carry the STIM version, here 2.7.
            ReceiverFWInfoReport fw = Assert.IsType<ReceiverFWInfoReport>(Report(0x45, 0xFF, new byte[] { 1, 1, 1, 1, 1, 2, 7 }));
            Assert.Equal(new byte[] { 2, 7 }, new[] { fw.STIMVersionMajor, fw.STIMVersionMinor });

            // Header: 12 channels, receiver time 5.5 as a float, 2 bands, two trailing zero bytes.
            AdvSVTrackingHeaderReport head = Assert.IsType<AdvSVTrackingHeaderReport>(Report(0x95, 0x00, new Wire.BE().U8(12).F32(5.5f).U8(2, 0, 0).Bytes));
            Assert.Equal(new object[] { (byte)12, 5.5f, (byte)2 }, new object[] { head.NumberOfChannels, head.ReceiverTime, head.NumberOfBands });

            // Band report: count byte 3, time 6.5, system 3 (GLONASS) and band 2 (LG2), then three
            // 6-byte entries of index, PRN, level in tenths, flag and zero. The second entry
            // repeats PRN 4 and is expected to be dropped. That leaves PRNs 4 and 9, a first level
            // of 401 tenths read as 40.1, and one acquired SV.
            AdvSVTrackingBandReport band = Assert.IsType<AdvSVTrackingBandReport>(Report(0x95, 0x01, new Wire.BE().U8(1, 3).F32(6.5f).U8(3, 2, 0)
                .U8(1, 4).U16(401).U8(1, 0).U8(2, 4).U16(300).U8(1, 0).U8(3, 9).U16(250).U8(0, 0).Bytes));
            Assert.Equal(new object[] { 6.5f, GNSS.System.GLONASS, AdvSVTrackingBandReport.TrackingBand.LG2, (byte)1 },
                         new object[] { band.ReceiverTime, band.System, band.Band, band.AcquiredCount });
            Assert.Equal(new byte[] { 4, 9 }, band.BandInfoList.Select(i => i.SVPRN));
            Assert.Equal(40.1f, band.BandInfoList[0].SignalLevel);

            byte[] baro = new Wire.BE().F32(1013.25f).F32(100.5f).F32(0.5f).F32(2f).U8(1).Bytes;
            BarometerReport b = Assert.IsType<BarometerReport>(Report(0x9C, 0xFF, new Wire.BE().U32(3000).Raw(baro).Bytes));
            Assert.Equal(new object[] { 3000.0, 1013.25f, 100.5f, 0.5f, 2f, (byte)1 },
                         new object[] { b.ReceiverTime, b.BaroPressure, b.CalAltitude, b.CalRate, b.CalVariance, b.AltimeterCalibrated });
            // The older layout makes receiver time an 8-byte double, so 3000.5 keeps its fraction.
            // The finally block sets the flag back to true, the value the decode above relied on
            // when it read the U32 time.
            Defines.IsPostReceiverTimeProtocolChanges = false;
            try
            {
                b = Assert.IsType<BarometerReport>(Report(0x9C, 0xFF, new Wire.BE().F64(3000.5).Raw(baro).Bytes));
                Assert.Equal(new object[] { 3000.5, 1013.25f }, new object[] { b.ReceiverTime, b.BaroPressure });
            }
            finally
            {
                Defines.IsPostReceiverTimeProtocolChanges = true;
            }

            // Enable code 3 maps to EnableRaw, and 5 is the interval.
            SynchMeasurementParametersReport sync = Assert.IsType<SynchMeasurementParametersReport>(Report(0x6E, 0x01, new byte[] { 3, 5 }));
            Assert.Equal(new object[] { SynchMeasurementParametersCommand.Enable.EnableRaw, (byte)5 }, new object[] { sync.Enable, sync.Interval });

            // Dynamics code 4 maps to Static. The elevation mask travels in radians and is read
            // back in degrees, compared to three places because the float only approximates 15
            // degrees.
            OperatingParametersReport op = Assert.IsType<OperatingParametersReport>(Report(0x4C, 0xFF,
                new Wire.BE().U8(4).F32((float)(15 * (Math.PI / 180.0))).F32(20f).F32(6f).F32(0f).Bytes));
            Assert.Equal(OperatingParametersCommand.DynamicsCode.Static, op.Dynamics);
            Assert.Equal(15.0, op.ElevationMask, 3);
            Assert.Equal(new[] { 20f, 6f, 0f }, new[] { op.SNRMask, op.PDOPMask, op.PDOPSwitch });

            // Each call pairs an ID with a sub-ID the test expects Decode to refuse, and 0x99 is
            // expected to be refused outright, so the helper gives null.
            Assert.Null(Report(0x45, 0x00, new byte[7]));
            Assert.Null(Report(0x95, 0x02, new byte[8]));
            Assert.Null(Report(0x6E, 0x00, new byte[2]));
            Assert.Null(Report(0x4C, 0x00, new byte[17]));
            Assert.Null(Report(0x99, 0xFF, new byte[2]));
        }

        [Fact]
        public void SendWritesEachCommandsFrame()
        {
            using (DeviceStream line = new DeviceStream())
            {
                TSIP2Handler handler = new TSIP2Handler("rx", line);
                // The handler is never started; Send writes each frame to the line on the calling
                // thread.
                handler.Send(new HealthRequest());
                handler.Send(new ReceiverFWInfoRequest());
                handler.Send(new AdvSVTrackingStatusRequest());
                handler.Send(new SVTrackingConfiguration());
                // Settings encode as NoChange 2, Disabled 0 and Enabled 1, so the payload is 2, 0,
                // 1, 2 followed by four zero bytes.
                handler.Send(new FeatureConfigCommand(FeatureConfigCommand.FlagSetting.NoChange, FeatureConfigCommand.FlagSetting.Disabled,
                    FeatureConfigCommand.FlagSetting.Enabled, FeatureConfigCommand.FlagSetting.NoChange));
                handler.Send(new SynchMeasurementParametersCommand(SynchMeasurementParametersCommand.Enable.EnableRaw, 1));
                handler.Send(new OperatingParametersCommand(OperatingParametersCommand.DynamicsCode.Land, 10, 20, 6, 0));

                // Frames are listed in send order. The last one sends Land as code 1 and its
                // 10-degree mask in radians.
                byte[][] expected =
                {
                    Wire.Tsip2(0x26, 0xFF),
                    Wire.Tsip2(0x1F, 0xFF, 0, 0),
                    Wire.Tsip2(0x94, 0x00, 0, 0, 0, 0, 0),
                    Wire.Tsip2(0x94, 0x03, 2, 1, 7, 3, 3),
                    Wire.Tsip2(0x2C, 0x02, 2, 0, 1, 2, 0, 0, 0, 0),
                    Wire.Tsip2(0x6E, 0x01, 3, 1),
                    Wire.Tsip2(0x2C, 0xFF, new Wire.BE().U8(1).F32((float)(10 * (Math.PI / 180.0))).F32(20f).F32(6f).F32(0f).Bytes),
                };
                // All writes land in one stream, so the frames are compared as one concatenated
                // byte sequence.
                Assert.Equal(expected.SelectMany(f => f), line.Written);
            }
        }

        /// <summary>
        /// The receiver as the test plays it: health is answered with 0x4B, firmware info with
        /// 0x45 (version 0.13) and the configuration with the read-back that matches a rate of one
        /// and a mask of 10 degrees. Every (ID, sub-ID) it gets is kept in Received.
        /// </summary>
        internal class Receiver : IDisposable
        {
            public readonly DeviceStream Line = new DeviceStream();
            public readonly TSIP2Handler Handler;
            public readonly TSIP2Controller Controller;
            /// <summary>
            /// Each ConfigurationComplete result, in the order raised.
            /// </summary>
            public readonly BlockingCollection<bool> Configured = new BlockingCollection<bool>();
            /// <summary>
            /// ID and sub-ID of each command written, packed as ID * 256 + sub-ID, so the health
            /// request is 0x26FF.
            /// </summary>
            public readonly BlockingCollection<int> Received = new BlockingCollection<int>();

            public Receiver(bool answering)
            {
                Handler = new TSIP2Handler("rx", Line);
                Controller = new TSIP2Controller(Handler);
                Controller.ConfigurationComplete += (s, e) => Configured.Add(e.Succeeded);
                // Reply runs inside the Write that carried the frame. Feed only queues the answer,
                // and the handler's read loop picks it up.
                Line.Reply = frame =>
                {
                    // frame[0] is the 0x80 start byte; bytes 1 and 2 are the ID and the unshifted
                    // TSIP2 sub-ID.
                    Received.Add(frame[1] << 8 | frame[2]);
                    if (!answering) return;
                    switch (frame[1] << 8 | frame[2])
                    {
                        case 0x26FF: Line.Feed(Wire.Tsip2(0x4B, 0xFF, 0x5A, 0x00, 0x00)); break;
                        case 0x1FFF: Line.Feed(Wire.Tsip2(0x45, 0xFF, 0, 0, 0, 0, 0, 0, 13)); break;
                        case 0x2CFF: Line.Feed(Wire.Tsip2(0x4C, 0xFF, new Wire.BE().U8(1).F32((float)(10 * (Math.PI / 180.0))).F32(20f).F32(6f).F32(0f).Bytes)); break;
                        case 0x6E01: Line.Feed(Wire.Tsip2(0x6E, 0x01, 3, 1)); break;
                    }
                };
                // The ConfigurationComplete handler is attached and both parts are running before
                // Configure, so answers are read and the result is not missed.
                Handler.Start();
                Controller.Start();
                Controller.Configure(1, 10);
            }

            public void Dispose()
            {
                // Disposing the line completes its input, so a read waiting in TryTake returns 0.
                Controller.Stop();
                Handler.Stop();
                Line.Dispose();
            }
        }

        [Fact]
        public void ControllerConfiguresTheReceiverThenFollowsTracking()
        {
            // Starts from the older layout. After the firmware answer of version 0.13, the
            // assertion expects configuration to have set the flag to true.
            Defines.IsPostReceiverTimeProtocolChanges = false;
            using (Receiver rx = new Receiver(true))
            {
                BlockingCollection<BandInfoEventArgs> bands = new BlockingCollection<BandInfoEventArgs>();
                BlockingCollection<BarometerEventArgs> baro = new BlockingCollection<BarometerEventArgs>();
                BlockingCollection<EventArgs> antenna = new BlockingCollection<EventArgs>();
                rx.Controller.BandInfoAvailable += (s, e) => bands.Add(e);
                rx.Controller.BarometerReading += (s, e) => baro.Add(e);
                rx.Controller.AntennaChange += (s, e) => antenna.Add(e);

                Assert.True(Wire.Wait(rx.Configured, 8000));
                Assert.True(Defines.IsPostReceiverTimeProtocolChanges);
                List<int> sent = new List<int>();
                // Commands are collected up to 0x94/0x00, the last one expected. 0x2C02 and 0x9403
                // get no scripted answer, yet configuration goes on.
                do
                {
                    sent.Add(Wire.Wait(rx.Received, 3000));
                } while (sent.Last() != 0x9400);
                Assert.Equal(new[] { 0x26FF, 0x1FFF, 0x6E01, 0x2CFF, 0x2C02, 0x9403, 0x9400 }, sent);

                // A band report with n tracked SVs and one untracked: each its own count.
                Func<int, int, int, byte[]> report = (system, signal, n) =>
                {
                    // Count byte n + 1, time 9, system and signal, then one untracked entry (PRN
                    // 30, flag 0), then n entries with PRN i and flag 1.
                    Wire.BE be = new Wire.BE().U8(1, n + 1).F32(9f).U8(system, signal, 0).U8(20, 30).U16(200).U8(0, 0);
                    for (int i = 1; i <= n; i++) be.U8(i, i).U16(420).U8(1, 0);
                    return Wire.Tsip2(0x95, 0x01, be.Bytes);
                };
                // System 1 with signals 1 and 2 feeds the GPS L1 and L2 counters, and system 3 the
                // GLONASS ones. Distinct n values show which report set which counter.
                rx.Line.Feed(report(1, 1, 1), report(1, 2, 2), report(3, 1, 3), report(3, 2, 4));
                Assert.Equal(new[] { 1, 2, 3, 4 }, Enumerable.Range(0, 4).Select(i => (int)Wire.Wait(bands).Report.AcquiredCount));
                Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { rx.Controller.GPSL1Acquired, rx.Controller.GPSL2Acquired, rx.Controller.GlonassL1Acquired, rx.Controller.GlonassL2Acquired });

                // The flag is true by now, so time goes as a 32-bit integer: 4000 reads as 4000.0.
                rx.Line.Feed(Wire.Tsip2(0x9C, 0xFF, new Wire.BE().U32(4000).F32(990.5f).F32(0).F32(0).F32(0).U8(0).Bytes));
                BarometerEventArgs reading = Wire.Wait(baro);
                Assert.Equal(new object[] { 990.5f, 4000.0 }, new object[] { reading.Pressure, reading.ReceiverTime });

                // Status1 moves from 0x00 in the scripted health answer to 0x20. This is expected
                // to raise AntennaChange and report an external antenna.
                rx.Line.Feed(Wire.Tsip2(0x4B, 0xFF, 0x5A, 0x20, 0x00));
                Wire.Wait(antenna);
                Assert.True(rx.Controller.ExternalAntenna);
            }
        }

        [Fact]
        public void ControllerGivesUpOnASilentReceiver()
        {
            using (Receiver rx = new Receiver(false))
            {
                // With no answers, the first result is false within 15 s, and exactly ten health
                // requests and nothing else have been written.
                Assert.False(Wire.Wait(rx.Configured, 15000));
                Assert.Equal(Enumerable.Repeat(0x26FF, 10), rx.Received.ToArray());
            }
        }

        [Fact]
        public void ControllerWritesForceTrackAndMemoryCommands()
        {
            using (DeviceStream line = new DeviceStream())
            {
                // The controller is never started; each call below writes its command frame at
                // once.
                TSIP2Controller controller = new TSIP2Controller(new TSIP2Handler("rx", line));
                controller.ForceTrackGPSSV(5);
                controller.ForceTrackGNSSSV(2, 7, 0xFE, DebugCommand.GNSSForceTrackSystem.eGlonass);
                controller.ResetForceTracking();
                controller.ClearBatteryBackedMemory();

                // ForceTrackGNSSSV writes its first argument, then the system (eGlonass as 3),
                // then the other two. Reset is the 0x22 command with 0xFF where the GPS form has
                // 0x00, and SV 0.
                Assert.Equal(Wire.Tsip2(0x3F, 0xFF, 0x22, 0x00, 5)
                    .Concat(Wire.Tsip2(0x3F, 0xFF, 0x23, 2, 3, 7, 0xFE))
                    .Concat(Wire.Tsip2(0x3F, 0xFF, 0x22, 0xFF, 0x00))
                    .Concat(Wire.Tsip2(0x1E, 0xFF, 0x4B)), line.Written);
            }
        }
    }
}
