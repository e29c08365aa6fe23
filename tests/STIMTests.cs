/*
 * Tests the STIM packet layer end to end. It covers the frames commands and requests write, the
 * output framer and decoder round trip, and decoding of each reply type. It also checks how
 * STIMInputFramer handles split and corrupt frames, and that the STIM, TSIP2 and DCOL input
 * framers stop reading once their stream ends. Expected frames come from Wire.Stim, given a packet
 * id, a sub-packet id and payload bytes, so each assert fixes the exact payload a packet writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class STIMTests
    {
        static byte[] Sent(STIMOutPacket packet)
        {
            MemoryStream s = new MemoryStream();
            packet.Send(s);
            return s.ToArray();
        }

        /// <summary>
        /// Decodes the whole frame in one call. It asserts that exactly one frame was found and
        /// that Decode recognised it, then returns the packet.
        /// </summary>
        static STIMInPacket Decoded(byte[] frame)
        {
            List<byte[]> frames;
            Assert.True(new STIMDecoder().DecodeBytes(frame, 0, frame.Length, out frames));
            STIMInPacket packet;
            Assert.True(STIMInPacket.Decode(new STIMFrameEventArgs(Assert.Single(frames)), out packet));
            return packet;
        }

        [Fact]
        public void CommandsWriteTheirFrames()
        {
            // Pointer and measurement commands carry their argument as the sub-id, and a
            // calibration get carries its item there; none of these write payload bytes.
            Assert.Equal(Wire.Stim(215, 0), Sent(new RequestAck()));
            Assert.Equal(Wire.Stim(207, 1), Sent(new RequestPlatformGet()));
            Assert.Equal(Wire.Stim(201, 1), Sent(new RequestHealthGet()));
            Assert.Equal(Wire.Stim(124, 2), Sent(new CommandPointerSet(2)));
            Assert.Equal(Wire.Stim(123, 1), Sent(new CommandMeasurementSet(1)));
            Assert.Equal(Wire.Stim(219, 0x0D), Sent(new RequestCalibrationGet(CalItem.eSerial)));
            // Each 16-bit argument follows in little-endian order: 0x0102 becomes 02 01 and 0x8000
            // becomes 00 80.
            Assert.Equal(Wire.Stim(219, 0x0C, 0x02, 0x01, 0x00, 0x80), Sent(new RequestCalibrationGet(CalItem.eStrengthCompensation, 0x0102, 0x8000)));
            // The firmware item picks sub-id 0, 1 or 2, and the data follows as given; eEnd with
            // null data writes no payload.
            Assert.Equal(Wire.Stim(126, 0, 0x34, 0x12), Sent(new CommandFirmwarePut(FwItem.eStart, new byte[] { 0x34, 0x12 })));
            Assert.Equal(Wire.Stim(126, 1, 0x00, 0x40, 0x80, 0x01), Sent(new CommandFirmwarePut(FwItem.eData, new byte[] { 0x00, 0x40, 0x80, 0x01 })));
            Assert.Equal(Wire.Stim(126, 2), Sent(new CommandFirmwarePut(FwItem.eEnd, null)));
        }

        [Fact]
        public void CalibrationPutCarriesThePayloadOfItsItemOnly()
        {
            byte[] block = { 0x80, 0x01, 0x7F };
            // The combined mode flags go out as a single byte.
            Assert.Equal(Wire.Stim(125, 4, 0x09), Sent(new CommandCalibrationPut(CalItem.eMode, CalMode.e100Hz | CalMode.eScaleOffsetCorrectionDisabled)));
            // An item that does not take a mode writes only its sub-id.
            Assert.Equal(Wire.Stim(125, 0x0D), Sent(new CommandCalibrationPut(CalItem.eSerial, CalMode.e100Hz)));
            // Two 32-bit little-endian words: 0x11223380 becomes 80 33 22 11, and 5 becomes 05 00
            // 00 00.
            Assert.Equal(Wire.Stim(125, 5, 0x80, 0x33, 0x22, 0x11, 0x05, 0, 0, 0), Sent(new CommandCalibrationPut(CalItem.eScaleOffset, new uint[] { 0x11223380, 5 })));
            Assert.Equal(Wire.Stim(125, 6), Sent(new CommandCalibrationPut(CalItem.eOutputPower, new uint[] { 1 })));
            // Block items send the block as given; eSensitivity sends nothing for a block.
            foreach (CalItem item in new[] { CalItem.eTemperatureCompensation, CalItem.eStrengthCompensation, CalItem.ePointerPattern, CalItem.eSerial })
            {
                Assert.Equal(Wire.Stim(125, (int)item, block), Sent(new CommandCalibrationPut(item, block)));
            }
            Assert.Equal(Wire.Stim(125, 0x0A), Sent(new CommandCalibrationPut(CalItem.eSensitivity, block)));
            // The ushort overload writes one byte for eMode and two little-endian bytes for the
            // four items below (0x0180 becomes 80 01). eScaleOffset and ePointerPattern write
            // none.
            Assert.Equal(Wire.Stim(125, 4, 0x07), Sent(new CommandCalibrationPut(CalItem.eMode, (ushort)7)));
            foreach (CalItem item in new[] { CalItem.eOutputPower, CalItem.ePointerPower, CalItem.ePointerWidth, CalItem.eSensitivity })
            {
                Assert.Equal(Wire.Stim(125, (int)item, 0x80, 0x01), Sent(new CommandCalibrationPut(item, (ushort)0x0180)));
            }
            Assert.Equal(Wire.Stim(125, 5), Sent(new CommandCalibrationPut(CalItem.eScaleOffset, (ushort)3)));
            Assert.Equal(Wire.Stim(125, 9), Sent(new CommandCalibrationPut(CalItem.ePointerPattern, (ushort)3)));
        }

        [Fact]
        public void FramedPacketDecodesBackToTheSamePacket()
        {
            byte[] payload = { 0x80, 0x01, 0x80, 0x80, 0x00, 0x7F };
            STIMOutputFramer framer = new STIMOutputFramer();
            // The block is appended, then PrepareForTransmission sets ids 33 and 9, then Write
            // emits the frame. Decoding must return the same ids and the payload byte for byte,
            // including the repeated 0x80.
            framer.AppendBlock(payload);
            framer.PrepareForTransmission(33, 9);
            MemoryStream s = new MemoryStream();
            framer.Write(s);

            List<byte[]> frames;
            Assert.True(new STIMDecoder().DecodeBytes(s.ToArray(), 0, (int)s.Length, out frames));
            STIMFrameEventArgs frame = new STIMFrameEventArgs(Assert.Single(frames));
            Assert.Equal(33, frame.PacketID);
            Assert.Equal(9, frame.SubPacketID);
            Assert.Equal(payload, frame.Data);
        }

        [Fact]
        public void RepliesGiveTheirFields()
        {
            // The first two payload bytes give PacketId and SubPacketId, and a zero status byte
            // reads as false.
            ResponsePacketAck ack = Assert.IsType<ResponsePacketAck>(Decoded(Wire.Stim(17, 0, 126, 2, 0, 8, 0, 0, 0)));
            Assert.Equal(new object[] { (byte)126, (byte)2, false, ResponsePacketAck.ReasonEnum.eInvalidPacketChecksum },
                         new object[] { ack.PacketId, ack.SubPacketId, ack.Status, ack.Reason });

            byte[] serial = Enumerable.Range(0x41, 16).Select(b => (byte)b).ToArray();
            // Five version bytes in the order hardware, bootloader major and minor, firmware major
            // and minor, then a 16-byte serial.
            ResponsePacketPlatform platform = Assert.IsType<ResponsePacketPlatform>(Decoded(Wire.Stim(18, 0, new byte[] { 3, 1, 2, 4, 5 }.Concat(serial).ToArray())));
            Assert.Equal(new byte[] { 3, 1, 2, 4, 5 }, new[] { platform.HardwareVersion, platform.BootloaderVersionMajor, platform.BootloaderVersionMinor, platform.FirmwareVersionMajor, platform.FirmwareVersionMinor });
            Assert.Equal(serial, platform.SerialNumber);

            ResponsePacketHealth health = Assert.IsType<ResponsePacketHealth>(Decoded(Wire.Stim(15, 0, 1, 2, 0, 3, 1, 9)));
            Assert.Equal(new object[] { true, (byte)2, false, (byte)3, true, (byte)9 },
                         new object[] { health.FirmwareStatus, health.CalibrationStatus, health.TemperatureOk, health.Pointer, health.Measuring, health.Reason });
            // Without the sixth payload byte, Reason reads 0.
            Assert.Equal(0, Assert.IsType<ResponsePacketHealth>(Decoded(Wire.Stim(15, 0, 1, 2, 1, 3, 1))).Reason);

            // Four 32-bit values, a 16-bit length, 128 data bytes and an ASCII flag, in
            // BitConverter byte order. Data holds all 128 bytes although DataLength is 5.
            byte[] error = new Wire.BE().Raw(BitConverter.GetBytes(1000u)).Raw(BitConverter.GetBytes(2u)).Raw(BitConverter.GetBytes(3u))
                .Raw(BitConverter.GetBytes(4u)).Raw(BitConverter.GetBytes((ushort)5)).Raw(Enumerable.Repeat((byte)0x61, 128)).U8(1).Bytes;
            ResponsePacketError err = Assert.IsType<ResponsePacketError>(Decoded(Wire.Stim(27, 0, error)));
            Assert.Equal(new object[] { 1000u, 2u, 3u, 4u, (ushort)5, true }, new object[] { err.Timestamp, err.ErrorType, err.TaskId, err.ErrorCode, err.DataLength, err.IsAscii });
            Assert.Equal(Enumerable.Repeat((byte)0x61, 128), err.Data);

            byte[] debug = BitConverter.GetBytes(7u).Concat(BitConverter.GetBytes(8u)).Concat(BitConverter.GetBytes((ushort)3)).Concat(new byte[] { 0x68, 0x69, 0x21 }).ToArray();
            ResponsePacketDebug dbg = Assert.IsType<ResponsePacketDebug>(Decoded(Wire.Stim(34, 0, debug)));
            Assert.Equal(new object[] { 7u, 8u, (ushort)3 }, new object[] { dbg.Timestamp, dbg.TaskId, dbg.StringLength });
            Assert.Equal(new byte[] { 0x68, 0x69, 0x21 }, dbg.String.Take(3));

            byte[] distance = BitConverter.GetBytes(10u).Concat(BitConverter.GetBytes(25300u)).Concat(BitConverter.GetBytes(880u)).Concat(BitConverter.GetBytes((ushort)310)).ToArray();
            ResponsePacketLaserDistance d = Assert.IsType<ResponsePacketLaserDistance>(Decoded(Wire.Stim(35, 0, distance)));
            Assert.Equal(new object[] { 10u, 25300u, 880u, (ushort)310, (byte)255 }, new object[] { d.Timestamp, d.Distance, d.Strength, d.Temperature, d.Error });
            // Without a trailing byte Error reads 255; with one, Error takes that byte.
            Assert.Equal(4, Assert.IsType<ResponsePacketLaserDistance>(Decoded(Wire.Stim(35, 0, distance.Concat(new byte[] { 4 }).ToArray()))).Error);
        }

        [Fact]
        public void CalibrationReplyGivesTheFieldsOfItsItem()
        {
            // The item goes out as the sub-id and selects which fields the payload fills.
            Func<CalItem, byte[], ResponsePacketCalibration> cal = (item, payload) =>
                Assert.IsType<ResponsePacketCalibration>(Decoded(Wire.Stim(33, (int)item, payload)));
            // Two little-endian 16-bit values, 0x1234 then 0x5678; items with a single value read
            // only the first.
            byte[] two = { 0x34, 0x12, 0x78, 0x56 };
            byte[] eight = { 1, 0, 0, 0, 0x80, 0, 0, 0 };

            Assert.Equal(9, cal(CalItem.eMode, new byte[] { 9 }).Mode);
            ResponsePacketCalibration scale = cal(CalItem.eScaleOffset, eight);
            Assert.Equal(new[] { 1u, 0x80u }, new[] { scale.CalScale, scale.CalOffset });
            Assert.Equal(0x1234, cal(CalItem.eOutputPower, two).EmitterPower);
            Assert.Equal(0x1234, cal(CalItem.ePointerPower, two).PointerPower);
            Assert.Equal(0x1234, cal(CalItem.eSensitivity, two).Sensitivity);
            Assert.Equal(0x1234, cal(CalItem.ePointerWidth, two).PointerWidth);
            ResponsePacketCalibration strength = cal(CalItem.eStrengthCompensation, two);
            Assert.Equal(new ushort[] { 0x1234, 0x5678 }, new[] { strength.StrengthOffset, strength.StrengthCount });
            ResponsePacketCalibration temperature = cal(CalItem.eTemperatureCompensation, two);
            Assert.Equal(new ushort[] { 0x1234, 0x5678 }, new[] { temperature.TemperatureOffset, temperature.TemperatureCount });
            byte[] serial = Enumerable.Range(1, 16).Select(b => (byte)b).ToArray();
            Assert.Equal(serial, cal(CalItem.eSerial, serial).Serial);
            byte[] pattern = Enumerable.Range(0, 128).Select(b => (byte)(b * 2)).ToArray();
            Assert.Equal(pattern, cal(CalItem.ePointerPattern, pattern).PointerPattern);
        }

        [Fact]
        public void InputFramerJoinsSplitFramesAndDropsBadOnes()
        {
            byte[] good = Wire.Stim(17, 0, 123, 0, 1, 0, 0, 0, 0);
            byte[] badChecksum = (byte[])good.Clone();
            // Flipping one bit four bytes from the end makes the checksum fail.
            badChecksum[badChecksum.Length - 4] ^= 0x02;
            // One more in the length field, one less in a payload byte: the checksum still holds.
            byte[] badLength = (byte[])good.Clone();
            // The byte at index 3 rises by 2 and the byte at index 5 falls by 2, so their sum is
            // unchanged.
            badLength[3] += 2;
            badLength[5] -= 2;
            // An extra 0x80 is inserted after the sixth byte.
            byte[] strayEscape = good.Take(6).Concat(new byte[] { 0x80 }).Concat(good.Skip(6)).ToArray();

            using (DeviceStream line = new DeviceStream())
            {
                STIMInputFramer framer = new STIMInputFramer(line);
                BlockingCollection<STIMFrameEventArgs> frames = new BlockingCollection<STIMFrameEventArgs>();
                framer.ValidFrame += (s, e) => frames.Add(e);
                framer.Start();

                // The three corrupt frames come first, then the good frame split after its fifth
                // byte into two feeds. Only the rejoined good frame may come out.
                line.Feed(badChecksum, badLength, strayEscape, good.Take(5).ToArray(), good.Skip(5).ToArray());

                STIMInPacket packet;
                Assert.True(STIMInPacket.Decode(Wire.Wait(frames), out packet));
                Assert.Equal(123, ((ResponsePacketAck)packet).PacketId);
                Assert.False(frames.TryTake(out _, 200));
                framer.Stop();
            }

            STIMInPacket unknown;
            // An unknown packet id makes Decode return false and give a null packet.
            Assert.False(STIMInPacket.Decode(new STIMFrameEventArgs(Wire.Unframed(Wire.Stim(99, 0, 1))), out unknown));
            Assert.Null(unknown);
        }

        [Fact]
        public void InputFramersStopReadingWhenTheStreamEnds()
        {
            // For each framer type, the line is disposed right after Start. 300 ms later it must
            // have been read exactly once, so the read loop ends with the stream instead of
            // reading again.
            foreach (Func<Stream, Action> start in new Func<Stream, Action>[] { s => new STIMInputFramer(s).Start, s => new TSIP2InputFramer(s).Start, s => new DCOLInputFramer(s).Start })
            {
                DeviceStream line = new DeviceStream();
                start(line)();
                line.Dispose();
                Thread.Sleep(300);
                Assert.Equal(1, line.Reads);
            }
        }
    }
}
