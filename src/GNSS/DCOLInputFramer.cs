/*
 * Turns a byte stream into DCOL frame events. Start issues the first asynchronous read, and each
 * completed read goes to one decoder kept for the framer's life. Every frame it finishes is raised
 * as ValidFrame before the next read is issued on the same buffer. Stop only clears the flag, so
 * reading ends at the next callback.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    /// <summary>
    /// Reads the stream with chained BeginRead calls and raises each DCOL frame the decoder
    /// completes, on the read callback's thread.
    /// </summary>
    public class DCOLInputFramer
    {
        /// <summary>
        /// Every read reuses this buffer, which works because the next BeginRead is issued only
        /// after the decoder has taken the previous bytes.
        /// </summary>
        private byte[] m_RxFrameBuffer;
        private Stream m_Stream;
        private Boolean m_Running;
        private DCOLDecoder m_Decoder;

        public event EventHandler<DCOLFrameEventArgs> ValidFrame;

        public DCOLInputFramer(Stream stream)
        {
            m_Running = false;
            m_Stream = stream;
            m_RxFrameBuffer = new byte[1024];
            m_Decoder = new DCOLDecoder();
        }

        public void Start()
        {
            m_Running = true;
            m_Stream.BeginRead(m_RxFrameBuffer, 0, m_RxFrameBuffer.Length, ReadCallback, null);
        }

        public void Stop()
        {
            m_Running = false;
        }

        private void ReadCallback(IAsyncResult ar)
        {
            // A callback that arrives after Stop returns without EndRead or another read, and that
            // ends the chain.
            if (!m_Running)
            {
                return;
            }
            int bytes = 0;
            try
            {
                // Zero bytes mean the stream has ended, and reading stops.
                bytes = m_Stream.EndRead(ar);
                if (bytes == 0)
                {
                    m_Running = false;
                }
            }
            catch (IOException)
            {
            }

            // After an IOException, bytes stays 0, so nothing is decoded; the flag is still set,
            // though, and another read follows.
            List<byte[]> frames;
            if (bytes > 0 && m_Decoder.DecodeBytes(m_RxFrameBuffer, 0, bytes, out frames))
            {
                foreach (byte[] frame in frames)
                {
                    if (ValidFrame != null)
                    {
                        ValidFrame(this, new DCOLFrameEventArgs(frame));
                    }
                }
            }
            if (m_Running)
            {
                m_Stream.BeginRead(m_RxFrameBuffer, 0, m_RxFrameBuffer.Length, ReadCallback, null);
            }
        }
    }
}
