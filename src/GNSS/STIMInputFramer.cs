using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    // class to parse bytes from stream into STIM packets
    public class STIMInputFramer
    {
        #region events
        public event EventHandler<STIMFrameEventArgs> ValidFrame;
        #endregion
        #region instance fields
        private Stream m_Stream;
        private byte[] m_RxFrameBuffer;
        private IAsyncResult m_ReadAsyncResult;
        private bool m_Running;
        private STIMDecoder m_Decoder;
        #endregion
        #region instance methods
        /// <summary>
        /// A 1024-byte buffer is reused for every read, so decoded frames must not depend on it
        /// after DecodeBytes returns.
        /// </summary>
        public STIMInputFramer(Stream stream)
        {
		    m_Running = false;
		    m_Stream = stream;
		    m_RxFrameBuffer = new byte[1024];
		    m_Decoder = new STIMDecoder();
        }
        public void Start()
        {
		    m_Running = true;
		    m_ReadAsyncResult =m_Stream.BeginRead(m_RxFrameBuffer, 0, m_RxFrameBuffer.Length, ReadCallback, null);
        }
        public void Stop()
        {
		    m_Running = false;
        }
        /// <summary>
        /// Each completed read starts the next one, so reading continues until Stop clears
        /// m_Running or the stream ends.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            if (ar.IsCompleted && m_Running)
            {
                int ReadSize = 0;
                try
                {
                    // An IOException leaves ReadSize at zero, so nothing is decoded for this read.
                    // Zero bytes from EndRead itself mean the stream has ended, and reading stops.
                    ReadSize = m_Stream.EndRead(ar);
                    if (ReadSize == 0)
                    {
                        m_Running = false;
                    }
                }
                catch (IOException)
                {
                    // Ignore, this looks to be caused by closiung the port
                    // while blocking
                }

                if (ReadSize > 0)
                {
                    List<byte[]>  frames;
                    if (m_Decoder.DecodeBytes(m_RxFrameBuffer, 0, ReadSize, out frames))
                    {
                        foreach (byte[] frame in frames)
                        {
                            if (ValidFrame != null)
                            {
                                ValidFrame(this, new STIMFrameEventArgs(frame));
                            }
                        }
                    }
                }
            }
            if (m_Running)
            {
                try
                {
                    // Any exception here ends the read chain, and no further frames arrive until
                    // Start is called again.
                    m_ReadAsyncResult = m_Stream.BeginRead(m_RxFrameBuffer, 0, m_RxFrameBuffer.Length, ReadCallback, null);
                }
                catch
                {
                    // Ignore
                    // The port has been closed.
                }
            }
        }
        #endregion
    }
    public class STIMFrameEventArgs : EventArgs
    {
        #region properties
        public byte PacketID{get;private set;}
        public byte SubPacketID{get;private set;}
        #endregion
        #region fields
        private byte[] m_Frame;
        #endregion
        #region instance properties
		public byte[] Data 
        { 
            get 
            { 
                return m_Frame; 
            } 
        }
        public int Size { get; private set; }
        #endregion
        #region instance methods
        /// <summary>
        /// Size is the frame length minus 6, so the frame must be at least 6 bytes long. For a
        /// 20-byte frame the payload is the 14 bytes from offset 4 on.
        /// </summary>
        public STIMFrameEventArgs(byte[] data)
        {
            // subtract packetID, first byte in subpacket, checksum byte
            Size = data.Length - 4 - 2;
            m_Frame = new byte[Size];
            // data packet is packetId, length(1), subpacketId, etc
            PacketID = data[0];
            // The sub-packet id is the upper seven bits of byte 1; the low bit is dropped.
            SubPacketID = (byte)(data[1] >> 1);
            Buffer.BlockCopy(data, 4, m_Frame, 0, Size);
        }
        #endregion
    }
}
