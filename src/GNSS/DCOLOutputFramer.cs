/*
 * Frames a payload for DCOL output. PrepareForTransmission fills a four-byte header and a two-byte
 * footer around the bytes held in Data. Write then sends the header, the first Size bytes of Data
 * and the footer to the stream, so both calls must run in that order for each packet.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    public class DCOLOutputFramer : FieldWrangler
    {
        protected Byte[] Header;
        protected Byte[] Footer;

        public DCOLOutputFramer()
          : base()
        {
            Data = new Byte[4096];
            Header = new Byte[DCOL.HeaderLength];
            Footer = new Byte[DCOL.FooterLength];
        }

        public virtual Boolean PrepareForTransmission(Byte Status, Byte Type)
        {
            // The length travels in one header byte, so a payload over 255 bytes is refused and
            // nothing is framed.
            if (Size > DCOL.MaximumDataLength)
            {
                return false;
            }
            
            Int32 chkSum = 0;
            Header[0] = DCOL.DCOL_STX;
            chkSum += Header[1] = Status;
            chkSum += Header[2] = Type;
            chkSum += Header[3] = (Byte)Size;
            for (Int32 i = 0; i < Size; ++i)
            {
                chkSum += Data[i];
            }
            // Only the low byte is sent, and reducing by 4096 first does not change it: a sum of
            // 0x1234 gives 0x34.
            chkSum %= 4096;
            Footer[0] = (Byte)(chkSum % 256);
            Footer[1] = DCOL.DCOL_ETX;
            return true;
        }

        public virtual Boolean Write(Stream s)
        {
            BinaryWriter w = new BinaryWriter(s);
            w.Write(Header, 0, Header.Length);
            w.Write(Data, 0, Size);
            w.Write(Footer, 0, Footer.Length);
            return true;
        }
    }
}
