/*
 * Reads the stream asynchronously in chunks of up to 1024 bytes and passes each chunk, in order,
 * to the same decoder instance. It raises ValidFrame for each complete frame the decoder reports.
 * Each completion callback decodes and notifies handlers before it issues the next read, so only
 * one read is outstanding at a time and the shared buffer is not refilled while it is being
 * decoded. Stop only clears the flag: the pending read still completes, but no new read follows.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
  public class TSIP2InputFramer
  {
    private byte[] m_RxFrameBuffer;
    private Stream m_Stream;

    private IAsyncResult m_ReadAsyncResult;
    private Boolean m_Running;
    private TSIP2Decoder m_Decoder;

    public TSIP2InputFramer(Stream stream)
    {
      m_Running = false;
      m_Stream = stream;
      m_RxFrameBuffer = new byte[1024];
      m_Decoder = new TSIP2Decoder();
    }

    public void Start()
    {
      m_Running = true;
      m_ReadAsyncResult = m_Stream.BeginRead(m_RxFrameBuffer, 0, m_RxFrameBuffer.Length,
        ReadCallback, null);
    }

    public void Stop()
    {
      m_Running = false;
    }

    private void ReadCallback(IAsyncResult ar)
    {
      if (ar.IsCompleted)
      {
        if (m_Running)
        {
          int bytes = 0;
          try
          {
            // An IOException counts as zero bytes, and reading continues while the framer is
            // running. Zero bytes from EndRead itself mean the stream has ended, and reading stops.
            bytes = m_Stream.EndRead(ar);
            if (bytes == 0)
            {
              m_Running = false;
            }
          }
          catch (IOException)
          {
          }

          if (bytes > 0)
          {
            List<byte[]> parsedFrames;
            if (m_Decoder.DecodeBytes(m_RxFrameBuffer, 0, bytes, out parsedFrames))
            {
              foreach (byte[] parsedFrame in parsedFrames)
              {
                // Handlers run inside the read callback before the next read is issued, so a slow
                // handler holds up further input.
                if (this.ValidFrame != null)
                {
                  ValidFrame(this, new TSIP2FrameEventArgs(parsedFrame));
                }
              }
            }
          }
        }
      }
      if (m_Running)
      {
        m_ReadAsyncResult = m_Stream.BeginRead(m_RxFrameBuffer, 0, m_RxFrameBuffer.Length,
          ReadCallback, null);
      }
    }

    public event EventHandler<TSIP2FrameEventArgs> ValidFrame;
  }
}
