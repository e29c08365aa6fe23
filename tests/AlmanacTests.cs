using System;
using System.Collections.Concurrent;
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
            AlmanacManager.Instance.Reset();
            m_Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            AlmanacManager.Instance.RETSVDATASource = null;
            AlmanacManager.Instance.Reset();
            Directory.Delete(m_Dir, true);
        }

        static readonly double[] GPSOrbit = { 5153.6, 0.01, 0.5, 1.5, -2.0, -8e-9, 0.96, 1e-5, 0.0 };

        /// <summary>A GPS almanac as RETSVDATA sub-type 7 carries it: week, toa, nine doubles, health.</summary>
        internal static byte[] GPSAlmanacData(int week)
        {
            Wire.BE be = new Wire.BE().U16(week).U32(61440);
            foreach (double d in GPSOrbit) be.F64(d);
            return be.U8(0x3F).Bytes;
        }

        [Fact]
        public void SaveAlmanacsWritesTheStoredGPSAlmanac()
        {
            using (DeviceStream line = new DeviceStream(true))
            {
                DCOLHandler handler = new DCOLHandler("rx", line);
                AlmanacManager.Instance.RETSVDATASource = handler;
                handler.Start();
                line.Feed(Wire.Dcol(0x55, new byte[] { 7, 5 }.Concat(GPSAlmanacData(900)).ToArray()));
                for (int i = 0; i < 50 && AlmanacManager.Instance.AlmanacCount == 0; i++) System.Threading.Thread.Sleep(100);
                handler.Stop();
            }

            AlmanacManager.Instance.SaveAlmanacs(m_Dir);

            byte[] expected = new byte[] { 5, 0 }
                .Concat(GPSOrbit.SelectMany(BitConverter.GetBytes))
                .Concat(BitConverter.GetBytes(61440u))
                .Concat(BitConverter.GetBytes((ushort)900))
                .Concat(new byte[] { 5, 0x3F }).ToArray();
            Assert.Equal(Wire.Stim(5, 0, expected), File.ReadAllBytes(m_Dir + "AlmG05"));
        }
    }
}
