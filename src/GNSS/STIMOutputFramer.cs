using System.IO;

#if (WINDOWS_MOBILE)
#endif

namespace Brimeto.LORVAREL.GNSS
{
    public class STIMOutputFramer : FieldWrangler
    {
        protected byte[] Header;
        protected byte[] Footer;

        public STIMOutputFramer()
          : base()
        {
            base.StuffByte = 0x80;
            Data = new byte[4096];
            Header = new byte[5];
            Footer = new byte[4];
        }

        protected byte FirstSixBits(int i)
        {
            return (byte)((i & 0x3F) << 1);
        }

        protected byte SecondSixBits(int i)
        {
            return (byte)((i & 0xFC0) >> 5);
        }

        public virtual bool PrepareForTransmission(byte packetId, byte subId)
        {
            if (packetId == 0x80)
            {
                return false;
            }

            int chkSum = 0;
            Header[0] = 0x80;
            chkSum += Header[1] = packetId;
            chkSum += Header[2] = FirstSixBits(subId);
            chkSum += Header[3] = FirstSixBits(Size);
            chkSum += Header[4] = SecondSixBits(Size);
            for (int i = 0; i < Size; ++i)
            {
                chkSum += Data[i];
            }
            chkSum %= 4096;
            Footer[0] = FirstSixBits(chkSum);
            Footer[1] = SecondSixBits(chkSum);
            Footer[2] = 0x80;
            Footer[3] = 0x01;
            return true;
        }

        public virtual bool Write(Stream s)
        {
            BinaryWriter w = new BinaryWriter(s);
            w.Write(Header, 0, Header.Length);
            w.Write(Data, 0, Size);
            w.Write(Footer, 0, Footer.Length);
            return true;
        }
    }
}
