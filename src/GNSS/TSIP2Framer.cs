/*
 * Wraps the payload held in the inherited Data buffer in a five-byte header and a four-byte
 * footer. PrepareForTransmission must run before Write, because Write only emits the header, Size
 * payload bytes and the footer exactly as they were last filled. A packet ID equal to STX is
 * refused with false, and the previous header is left in place.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
  public class TSIP2Framer : FieldWrangler
  {
    const int MaxDataSize = 4096;
    private byte[] Header;
    private byte[] Footer;

    public TSIP2Framer() : base()
    {
      StuffByte = TSIP2.STX;
      Data = new byte[MaxDataSize];
      Header = new byte[5];
      Footer = new byte[4];
    }

    /// <summary>
    /// Both helpers put six bits into bits 1–6 of a byte: FirstSixBits takes bits 0–5 of the value
    /// and SecondSixBits takes bits 6–11. For example, 0x123 gives 0x46 and 0x08.
    /// </summary>
    private byte FirstSixBits(int i) { return (byte)(((i & 0x3F) << 1)); }
    private byte SecondSixBits(int i) { return (byte)((i & 0xFC0) >> 5); }

    public Boolean PrepareForTransmission(byte packetId, byte subId)
    {
      if (packetId == TSIP2.STX)
        return false;

      int sum = 0;
      Header[0] = TSIP2.STX;
      sum += Header[1] = packetId;
      sum += Header[2] = FirstSixBits(subId);
      sum += Header[3] = FirstSixBits(Size);
      sum += Header[4] = SecondSixBits(Size);

      for (int i = 0; i < Size; i++)
      {
        sum += Data[i];
      }
      // The sum covers header bytes 1–4 and the payload but not the leading STX. It is cut to 12
      // bits so that it fits in the two six-bit footer bytes.
      sum %= MaxDataSize;
      Footer[0] = FirstSixBits(sum);
      Footer[1] = SecondSixBits(sum);
      Footer[2] = TSIP2.STX;
      Footer[3] = TSIP2.ETX;

      return true;
    }

    public Boolean Write(Stream s)
    {
      BinaryWriter writer = new BinaryWriter(s);

      writer.Write(Header, 0, Header.Length);
      writer.Write(Data, 0, Size);
      writer.Write(Footer, 0, Footer.Length);

      return true;
    }
  }
}
