using System;

namespace Brimeto.LORVAREL.GNSS
{
    /// <summary>
    /// One DCOL frame as the decoder gives it: STX, status, type, length, data, checksum, ETX.
    /// Data holds only the bytes after the length byte, and Size is their count.
    /// </summary>
    public class DCOLFrameEventArgs : EventArgs
    {
        private byte[] m_Frame;

        public byte Type { get; private set; }

        public byte[] Data
        {
            get { return m_Frame; }
        }

        public int Size { get; private set; }

        public DCOLFrameEventArgs(byte[] frame)
        {
            Type = frame[2];
            Size = frame[3];
            m_Frame = new byte[Size];
            Buffer.BlockCopy(frame, DCOL.HeaderLength, m_Frame, 0, Size);
        }
    }
}
