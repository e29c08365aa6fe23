using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Brimeto.LORVAREL.GNSS;
using Xunit;

// The tests share process-wide state (Defines, AlmanacManager, TabHelper), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiniMe.Tests
{
    /// <summary>
    /// The tests' own byte builders and framers, written from the protocols, not from the code
    /// under test.
    /// </summary>
    static class Wire
    {
        /// <summary>Big-endian fields, as the receivers send them.</summary>
        public class BE
        {
            readonly List<byte> m_Bytes = new List<byte>();
            public BE U8(params int[] v) { foreach (int b in v) m_Bytes.Add((byte)b); return this; }
            public BE U16(int v) { return U8(v >> 8, v); }
            public BE U24(int v) { return U8(v >> 16, v >> 8, v); }
            public BE U32(long v) { return U8((int)(v >> 24), (int)(v >> 16), (int)(v >> 8), (int)v); }
            public BE U48(long v) { U16((int)(v >> 32)); return U32(v); }
            public BE F32(float v) { return Raw(BitConverter.GetBytes(v).Reverse()); }
            public BE F64(double v) { return Raw(BitConverter.GetBytes(v).Reverse()); }
            public BE Raw(IEnumerable<byte> b) { m_Bytes.AddRange(b); return this; }
            public byte[] Bytes { get { return m_Bytes.ToArray(); } }
        }

        static int Field6(int v) { return (v & 0x3F) << 1; }
        static int Field6High(int v) { return ((v >> 6) & 0x3F) << 1; }

        static List<byte> Stuff(byte[] payload)
        {
            List<byte> s = new List<byte>();
            foreach (byte b in payload)
            {
                s.Add(b);
                if (b == 0x80) s.Add(b);
            }
            return s;
        }

        static byte[] Frame(int id, int sub, bool highFirst, byte[] payload)
        {
            List<byte> body = Stuff(payload);
            int n = body.Count;
            List<byte> f = new List<byte> { 0x80, (byte)id, (byte)sub };
            f.AddRange(highFirst ? new[] { (byte)Field6High(n), (byte)Field6(n) } : new[] { (byte)Field6(n), (byte)Field6High(n) });
            f.AddRange(body);
            int cs = f.Skip(1).Sum(b => b) % 4096;
            f.AddRange(highFirst ? new[] { (byte)Field6High(cs), (byte)Field6(cs) } : new[] { (byte)Field6(cs), (byte)Field6High(cs) });
            f.Add(0x80);
            f.Add(0x01);
            return f.ToArray();
        }

        /// <summary>A STIM frame: sub-ID, size and checksum in six-bit fields, low part first.</summary>
        public static byte[] Stim(int id, int sub, params byte[] payload)
        {
            return Frame(id, Field6(sub), false, payload);
        }

        /// <summary>A TSIP2 frame: sub-ID unshifted, size and checksum high part first.</summary>
        public static byte[] Tsip2(int id, int sub, params byte[] payload)
        {
            return Frame(id, sub, true, payload);
        }

        /// <summary>A frame as the decoders give it: the bytes between 0x80 and 0x80 0x01, unstuffed.</summary>
        public static byte[] Unframed(byte[] frame)
        {
            List<byte> f = new List<byte>();
            for (int i = 1; i < frame.Length - 2; i++)
            {
                f.Add(frame[i]);
                if (frame[i] == 0x80) i++;
            }
            return f.ToArray();
        }

        /// <summary>
        /// The length of the first whole frame in a byte run, or -1: a STIM or TSIP2 frame ends at
        /// an unescaped 0x80 0x01, a DCOL frame after its length byte's count plus six.
        /// </summary>
        public static int FrameLength(IList<byte> run, bool dcol)
        {
            if (dcol)
            {
                return (run.Count >= 4 && run.Count >= run[3] + 6) ? run[3] + 6 : -1;
            }
            for (int i = 1; i + 1 < run.Count; i++)
            {
                if (run[i] == 0x80 && run[i + 1] == 0x01) return i + 2;
                if (run[i] == 0x80) i++;
            }
            return -1;
        }

        /// <summary>A DCOL frame: STX, status, type, length, data, checksum (sum mod 256), ETX.</summary>
        public static byte[] Dcol(int type, byte[] data)
        {
            List<byte> f = new List<byte> { 0x02, 0x00, (byte)type, (byte)data.Length };
            f.AddRange(data);
            f.Add((byte)(f.Skip(1).Sum(b => b) % 256));
            f.Add(0x03);
            return f.ToArray();
        }

        /// <summary>
        /// One SV of a RAWDATA record 6: each block is {frequency, signal, SNR in tenths}. Block 0
        /// carries a pseudorange of 2,560,000,000/128 = 20,000,000; later blocks a difference of
        /// 512/256 = 2; every block a Doppler of 768/256 = 3.
        /// </summary>
        public static byte[] Sv(GNSS.System system, int id, int elevation, params int[][] blocks)
        {
            BE be = new BE().U8(64, id, (int)system, 1, blocks.Length, elevation, 10, 0);
            for (int i = 0; i < blocks.Length; i++)
            {
                be.U8(64, blocks[i][0], blocks[i][1]).U16(blocks[i][2]);
                if (i == 0) be.U32(2560000000L); else be.U16(512);
                be.U48(65536).U8(0, 0x04).U24(768);
            }
            return be.Bytes;
        }

        /// <summary>
        /// A RAWDATA record 6 without its page header: the epoch header (week 2100, no optional
        /// fields), an empty clock-offset section, then the SVs.
        /// </summary>
        public static byte[] Record6(long time, params byte[][] svs)
        {
            BE be = new BE().U8(0).U16(2100).U32(time).U24(0).U8(svs.Length, 0).U8(1);
            foreach (byte[] sv in svs) be.Raw(sv);
            return be.Bytes;
        }

        public static MeasurementSet Set(string tag, long time, params byte[][] svs)
        {
            MeasurementSet ms = new MeasurementSet(tag);
            ms.Decode(new DCOLData(Record6(time, svs)));
            return ms;
        }

        public static T Wait<T>(BlockingCollection<T> events, int milliseconds = 5000)
        {
            T e;
            Assert.True(events.TryTake(out e, milliseconds), "timed out waiting for " + typeof(T).Name);
            return e;
        }
    }

    /// <summary>
    /// A device line for tests: Feed gives the code under test bytes to read, and what the code
    /// writes is kept and handed to Reply, where a test can play the device's answer.
    /// </summary>
    class DeviceStream : Stream
    {
        readonly BlockingCollection<byte[]> m_In = new BlockingCollection<byte[]>();
        byte[] m_Pending = new byte[0];
        int m_PendingOffset;
        readonly MemoryStream m_Out = new MemoryStream();
        readonly List<byte> m_Unanswered = new List<byte>();
        readonly bool m_Dcol;

        /// <summary>Called with each whole frame the code under test writes.</summary>
        public Action<byte[]> Reply;

        /// <summary>How many reads the code under test has made.</summary>
        public int Reads;

        public DeviceStream(bool dcol = false)
        {
            m_Dcol = dcol;
        }

        public void Feed(params byte[][] chunks)
        {
            foreach (byte[] c in chunks) m_In.Add(c);
        }

        public byte[] Written
        {
            get { lock (m_Out) return m_Out.ToArray(); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            Interlocked.Increment(ref Reads);
            if (m_PendingOffset >= m_Pending.Length)
            {
                if (!m_In.TryTake(out m_Pending, Timeout.Infinite)) return 0;
                m_PendingOffset = 0;
            }
            int n = Math.Min(count, m_Pending.Length - m_PendingOffset);
            Buffer.BlockCopy(m_Pending, m_PendingOffset, buffer, offset, n);
            m_PendingOffset += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] b = new byte[count];
            Buffer.BlockCopy(buffer, offset, b, 0, count);
            List<byte[]> frames = new List<byte[]>();
            lock (m_Out)
            {
                m_Out.Write(b, 0, count);
                m_Unanswered.AddRange(b);
                int n;
                while ((n = Wire.FrameLength(m_Unanswered, m_Dcol)) > 0)
                {
                    frames.Add(m_Unanswered.Take(n).ToArray());
                    m_Unanswered.RemoveRange(0, n);
                }
            }
            foreach (byte[] f in frames)
            {
                if (Reply != null) Reply(f);
            }
        }

        protected override void Dispose(bool disposing)
        {
            m_In.CompleteAdding();
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
