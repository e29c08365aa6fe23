/*
 * Checks HexFileReader against Intel-hex text built by Record. It covers where the image starts,
 * how gaps are padded, the version, build ID and build time read from the image, and its
 * Fletcher-16 sum. It also covers which malformed inputs leave Data null and log a reason to
 * Console.Out. Read joins its lines with newlines and reads them from memory; the first test reads
 * from a file path instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mini_Me_Calibration;
using Xunit;

namespace MiniMe.Tests
{
    public class HexFileReaderTests
    {
        /// <summary>An Intel-hex record with its two's-complement checksum.</summary>
        static string Record(int address, int type, params byte[] data)
        {
            // Each record is the count, the high and low address bytes, the type, then the data.
            // The checksum is the low byte of minus their sum: an empty type-1 record at address 0
            // sums to 1, so it ends in FF.
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + ((byte)-bytes.Sum(b => b)).ToString("X2");
        }

        static readonly string EndOfFile = Record(0, 1);

        static HexFileReader Read(int size, params string[] lines)
        {
            return new HexFileReader(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n"))), (ushort)size);
        }

        [Fact]
        public void ImageStartsAtItsLowestAddressPaddedWithErasedBytes()
        {
            byte[] info = new byte[] { 3, 7, 0x42, 0x34, 0x32, 0 }.Concat(new byte[10]).Concat(new byte[] { 0x54, 0x31, 0 }).ToArray();
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] { Record(0x6FD0, 0, info), Record(0x6FC0, 0, 0x12, 0x34), EndOfFile });

            HexFileReader hfr = new HexFileReader(path, 0x30);
            File.Delete(path);

            // The 0x6FC0 record is the lowest, so the image starts there although it is listed
            // second. The image holds 2 data bytes, then 14 bytes of 0xFF up to 0x6FD0, then the
            // 19 info bytes, then 13 more 0xFF, filling 0x30 = 48 bytes.
            byte[] expected = new byte[] { 0x12, 0x34 }.Concat(Enumerable.Repeat((byte)0xFF, 14)).Concat(info).Concat(Enumerable.Repeat((byte)0xFF, 13)).ToArray();
            Assert.Equal(0x6FC0, hfr.Start_Address);
            Assert.Equal(expected, hfr.Data);
            Assert.Equal("3.007", hfr.Version);
            Assert.Equal("B42", hfr.BuildID);
            Assert.Equal("T1", hfr.BuildTime);
            // Fletcher-16 over the whole padded image keeps two running sums mod 255, with the
            // second sum in the high byte.
            int s1 = 0, s2 = 0;
            foreach (byte b in expected)
            {
                s1 = (s1 + b) % 255;
                s2 = (s2 + s1) % 255;
            }
            Assert.Equal(s2 << 8 | s1, hfr.Fletcher16());

            HexFileReader high = Read(0x10, Record(0x7000, 0, 1, 2, 3), EndOfFile);
            Assert.Equal("", high.Version + high.BuildID + high.BuildTime);
        }

        [Fact]
        public void BadImagesLeaveNoDataAndLogTheReason()
        {
            string good = Record(0x4000, 0, 1, 2, 3);
            // Only the last two hex digits change, so the checksum alone is wrong.
            string badChecksum = good.Substring(0, good.Length - 2) + "00";
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Null(Read(0x10, badChecksum, EndOfFile).Data);
                Assert.Contains("Checksum mismatch", log.ToString());
                Assert.Null(Read(0x10, good, EndOfFile, good).Data);
                Assert.Contains("Type 1 record must be last line of file!", log.ToString());
                // 0x4010 is one past the last address of a 0x10-byte image that starts at 0x4000.
                Assert.Null(Read(0x10, good, Record(0x4010, 0, 4), EndOfFile).Data);
                Assert.Contains("Image too large.", log.ToString());
                Assert.Throws<Exception>(() => Read(0x10, badChecksum, EndOfFile).Fletcher16());
            }
            finally
            {
                Console.SetOut(console);
            }
            // 0x400F is the last address that fits, so this image loads.
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(0x10, good, Record(0x400F, 0, 4), EndOfFile).Data.Take(3));
        }
    }
}
