/*
 * Tests AlmanacManager's shared instance end to end. A DCOLHandler reads a DeviceStream whose
 * Reply hook answers each GETSVDATA request with a RETSVDATA frame, and the manager gathers
 * almanacs, ephemerides, health and ION/UTC from the handler. SaveAlmanacs then writes STIM files
 * that are compared byte for byte. Because the instance is shared, each test resets it on
 * construction and disposal and works in its own temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimeto.LORVAREL.GNSS;
using Xunit;

namespace MiniMe.Tests
{
    public class AlmanacTests : IDisposable
    {
        readonly string m_Dir;

        public AlmanacTests()
        {
            // The instance outlives each test, so state left by an earlier test is cleared first.
            AlmanacManager.Instance.Reset();
            // The trailing separator matters: SaveAlmanacs takes the directory as a name prefix,
            // and the asserts build paths as m_Dir + name.
            m_Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            // Detaches this test's handler before the reset, so later tests start without a
            // source.
            AlmanacManager.Instance.RETSVDATASource = null;
            AlmanacManager.Instance.Reset();
            Directory.Delete(m_Dir, true);
        }

        /// <summary>
        /// Nine values in GPSAlmanac's read order, SqrtA through AF1.
        /// </summary>
        static readonly double[] GPSOrbit = { 5153.6, 0.01, 0.5, 1.5, -2.0, -8e-9, 0.96, 1e-5, 0.0 };

        /// <summary>A GPS almanac as RETSVDATA sub-type 7 carries it: week, toa, nine doubles, health.</summary>
        internal static byte[] GPSAlmanacData(int week)
        {
            Wire.BE be = new Wire.BE().U16(week).U32(61440);
            foreach (double d in GPSOrbit) be.F64(d);
            return be.U8(0x3F).Bytes;
        }

        static byte[] Reply(int subType, int prn, byte[] data)
        {
            // RETSVDATA frames, type 0x55, carry the sub-type and PRN ahead of the data.
            return Wire.Dcol(0x55, new byte[] { (byte)subType, (byte)prn }.Concat(data).ToArray());
        }

        static byte[] LE(params object[] values)
        {
            // Joins each value's BitConverter.GetBytes bytes, with the overload picked by runtime
            // type and bytes taken as they are: (short)18 gives 2 bytes, 405504f gives 4 and
            // 1.5e-9 gives 8.
            return values.SelectMany(v => v is byte ? new[] { (byte)v } : (byte[])typeof(BitConverter).GetMethod("GetBytes", new[] { v.GetType() }).Invoke(null, new[] { v })).ToArray();
        }

        static readonly double[] GlonassOrbit = { 0.001, 1.2, -2655.7, 0.0005, 0.3, 3600.5, 0.01, 1e-5 };
        static readonly double[] Ion = { 1e-8, 2e-8, -6e-8, 1.2e-7, 90112, 0, -196608, 65536 };
        /// <summary>
        /// 32 health bytes cycling 0, 1, 2.
        /// </summary>
        static readonly byte[] Health = Enumerable.Range(0, 32).Select(i => (byte)(i % 3)).ToArray();

        /// <summary>
        /// The receiver as the test plays it: each GETSVDATA gets its RETSVDATA: 32 GPS almanacs,
        /// GLONASS almanacs for 52 and 53 (FDMA 0xF9), a GPS ephemeris for 3, a GLONASS one for 52
        /// (source 4, FDMA 0xFA), health and ION/UTC.
        /// </summary>
        static void Answer(DeviceStream line, byte[] request)
        {
            // Offsets 4 and 5 skip the four DCOL header bytes, so they hold GETSVDATA's first two
            // arguments, sub-type and PRN; a request that no branch matches gets no reply.
            int subType = request[4], prn = request[5];
            Wire.BE data = new Wire.BE();
            // The week 2000 + PRN differs for each satellite.
            if (subType == 7) data.Raw(GPSAlmanacData(2000 + prn));
            else if (subType == 8 && prn <= 53) { data.U16(100).U8(0xF9); foreach (double d in GlonassOrbit) data.F64(d); data.U8(0); }
            else if (subType == 1 && prn == 3) data.Raw(new byte[174]);
            else if (subType == 9 && prn == 52) data.U16(0).U32(0).U16(0).U32(0).U16(0).U8(0, 0, 0).U32(0).U8(0, 4, 0xFA, 0, 0, 0).Raw(new byte[112]);
            else if (subType == 10) data.U8(52, 144).Raw(Health);
            else if (subType == 3) { foreach (double d in Ion.Concat(new[] { 1.5e-9, -2e-15, 405504, 18, 17, 0 })) data.F64(d); data.U8(52, 137, 7); }
            else return;
            line.Feed(Reply(subType, prn, data.Bytes));
        }

        [Fact]
        public void RequestAlmanacsGathersThemAndSaveAlmanacsWritesThem()
        {
            using (DeviceStream line = new DeviceStream(true))
            {
                DCOLHandler handler = new DCOLHandler("rx", line);
                line.Reply = request => Answer(line, request);
                AlmanacManager.Instance.RETSVDATASource = handler;
                handler.Start();

                // 34 is the 32 GPS almanacs plus GLONASS 52 and 53.
                Assert.True(AlmanacManager.Instance.RequestAlmanacs(TimeSpan.FromSeconds(5)));
                Assert.Equal(34, AlmanacManager.Instance.AlmanacCount);
                handler.Stop();
            }
            // The saved UTC record carries this week, 2100.
            GPS.CurrentWeekNumber = 2100;
            AlmanacManager.Instance.SaveAlmanacs(m_Dir);

            // Ion's eight doubles are saved as floats, followed by the byte 1.
            Assert.Equal(Wire.Stim(8, 0, LE(Ion.Select(d => (float)d).Cast<object>().Concat(new object[] { (byte)1 }).ToArray())), File.ReadAllBytes(m_Dir + "Ion"));
            Assert.Equal(Wire.Stim(7, 0, LE(1.5e-9, -2e-15f, 405504f, (short)18, (short)2100, (short)137, (short)7, (short)17, (byte)1)), File.ReadAllBytes(m_Dir + "UTC"));
            // The reply gave 52 and 144 ahead of the health bytes; the file keeps 52 first and
            // moves 144 after them.
            Assert.Equal(Wire.Stim(10, 0, LE((byte)52).Concat(Health).Concat(new byte[] { 144 }).ToArray()), File.ReadAllBytes(m_Dir + "Alh"));
            // The saved orbit moves the eighth GLONASS value to fifth place.
            double[] saved = { GlonassOrbit[0], GlonassOrbit[1], GlonassOrbit[2], GlonassOrbit[3], GlonassOrbit[7], GlonassOrbit[4], GlonassOrbit[5], GlonassOrbit[6] };
            // The trailing 4 and 0xFA are the source and FDMA of the GLONASS ephemeris for 52, not
            // the almanac's 0xF9.
            Assert.Equal(Wire.Stim(5, 1, LE(new object[] { (byte)52, (byte)2 }.Concat(saved.Cast<object>()).Concat(new object[] { (ushort)100, (byte)52, (byte)0, (byte)4, (byte)0xFA }).ToArray())),
                         File.ReadAllBytes(m_Dir + "AlmR52"));
            // 53 has an almanac but no ephemeris, and no file is written for it.
            Assert.False(File.Exists(m_Dir + "AlmR53"));
            Assert.Equal(32, Directory.GetFiles(m_Dir, "AlmG*").Length);

            List<AlmanacItem> items = new List<AlmanacItem>();
            AlmanacManager.Instance.GetAlmanacSVs(items);
            // Only the two satellites with ephemerides are listed, and GLONASS 52 shows FDMA 249,
            // the almanac's 0xF9.
            Assert.Equal(new[] { "GPS 3 0", "GLONASS 52 249" }, items.Select(i => i.System + " " + i.SVID + " " + i.FDMA));

            AlmanacManager.Instance.Reset();
            // The list filled above comes back empty, so GetAlmanacSVs replaces the list's
            // contents rather than adding to them.
            AlmanacManager.Instance.GetAlmanacSVs(items);
            Assert.Empty(items);
            Assert.Equal(0, AlmanacManager.Instance.AlmanacCount);
            Assert.False(AlmanacManager.Instance.IsCompleteAlmanac);
        }

        [Fact]
        public void RequestAlmanacsGivesUpWhenTimeRunsOut()
        {
            // With no RETSVDATA source set, the request fails.
            Assert.False(AlmanacManager.Instance.RequestAlmanacs(TimeSpan.FromSeconds(1)));
            using (DeviceStream line = new DeviceStream(true))
            {
                DCOLHandler handler = new DCOLHandler("rx", line);
                // Sub-type 3, ION/UTC, is never answered, so the request has to run out of time.
                line.Reply = request => { if (request[4] != 3) Answer(line, request); };
                AlmanacManager.Instance.RETSVDATASource = handler;
                handler.Start();

                DateTime start = DateTime.Now;
                Assert.False(AlmanacManager.Instance.RequestAlmanacs(TimeSpan.FromSeconds(1)));
                // The call waits out about the 1-second limit before it returns.
                Assert.InRange((DateTime.Now - start).TotalSeconds, 0.9, 3);
                // All 34 almanacs still arrive.
                Assert.Equal(34, AlmanacManager.Instance.AlmanacCount);
                handler.Stop();
            }
        }

        [Fact]
        public void SaveAlmanacsWritesTheStoredGPSAlmanac()
        {
            using (DeviceStream line = new DeviceStream(true))
            {
                DCOLHandler handler = new DCOLHandler("rx", line);
                AlmanacManager.Instance.RETSVDATASource = handler;
                handler.Start();
                // A newer record for PRN 5 replaces the first; PRN 6 marks the end.
                line.Feed(Reply(7, 5, GPSAlmanacData(899)), Reply(7, 5, GPSAlmanacData(900)), Reply(7, 6, GPSAlmanacData(1)));
                // Polls for up to 50 × 100 ms, five seconds, until both PRNs are stored.
                for (int i = 0; i < 50 && AlmanacManager.Instance.AlmanacCount < 2; i++) System.Threading.Thread.Sleep(100);
                handler.Stop();
            }

            AlmanacManager.Instance.SaveAlmanacs(m_Dir);

            // The expected payload is PRN 5, system 0, the orbit, toa 61440, week 900 from the
            // later record, then the PRN again and health 0x3F.
            byte[] expected = new byte[] { 5, 0 }
                .Concat(GPSOrbit.SelectMany(BitConverter.GetBytes))
                .Concat(BitConverter.GetBytes(61440u))
                .Concat(BitConverter.GetBytes((ushort)900))
                .Concat(new byte[] { 5, 0x3F }).ToArray();
            Assert.Equal(Wire.Stim(5, 0, expected), File.ReadAllBytes(m_Dir + "AlmG05"));
        }

        [Fact]
        public void GetAlmanacSVsListsAGalileoAlmanacWithItsEphemerisAsGalileo()
        {
            List<AlmanacItem> items = new List<AlmanacItem>();
            using (DeviceStream line = new DeviceStream(true))
            {
                DCOLHandler handler = new DCOLHandler("rx", line);
                AlmanacManager.Instance.RETSVDATASource = handler;
                handler.Start();
                // Two replies for PRN 7, sub-types 12 and 11, each with 40 zero bytes.
                line.Feed(Reply(12, 7, new byte[40]), Reply(11, 7, new byte[40]));
                // Items are filled from the handler's side, so the list is polled until something
                // appears, for at most five seconds.
                for (int i = 0; i < 50 && items.Count == 0; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    AlmanacManager.Instance.GetAlmanacSVs(items);
                }
                handler.Stop();
            }
            Assert.Equal("Galileo 7 0", Assert.Single(items.Select(i => i.System + " " + i.SVID + " " + i.FDMA)));
        }
    }
}
