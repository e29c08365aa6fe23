/*
 * Carries one received frame to event handlers: the raw frame's first two bytes give the packet
 * and sub-packet IDs, and only the bytes between header and footer are copied into Data.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
  public class TSIP2FrameEventArgs
    : EventArgs
  {
    private byte[] m_Frame;

    public byte PacketID { get; private set; }
    public byte SubPacketID { get; private set; }

    public byte[] Data
    {
      get { return m_Frame; }
    }

    public Int32 Size { get; private set; }

    public TSIP2FrameEventArgs(byte[] data)
    {
      Size = data.Length - TSIP2.HeaderLength - TSIP2.FooterLength;
      m_Frame = new byte[Size];
      PacketID = data[0];
      SubPacketID = data[1];
      Buffer.BlockCopy(data, TSIP2.HeaderLength, m_Frame, 0, Size);
    }
  }
}
