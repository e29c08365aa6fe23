/*
 * Reads ionospheric and UTC parameters from bytes in a fixed order: eight alpha and beta values,
 * six further doubles, then three single-byte week and day fields. Save writes two framed files,
 * Ion (packet 0x08) and UTC (packet 0x07). Apart from A_0, the values are narrowed to Single or
 * Int16 on the way out.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    public class IONUTC : FieldWrangler
    {
        private Double[] Alpha;
        private Double[] Beta;
        private Double A_0;
        private Double A_1;
        private Double T_0T;
        private Double DeltaTLS;
        private Double DeltaTLSF;
        private Double IONTime;
        private Byte WN_T;
        private Byte WN_LSF;
        private Byte DN;

        public IONUTC(Byte[] data)
        {
            this.Endianize = BitConverter.IsLittleEndian;
            this.Data = data;
            Alpha = new Double[4];
            Beta = new Double[4];
            for (Int32 i = 0; i < 4; ++i)
            {
                Alpha[i] = GetDouble();
            }
            for (Int32 i = 0; i < 4; ++i)
            {
                Beta[i] = GetDouble();
            }
            A_0 = GetDouble();
            A_1 = GetDouble();
            T_0T = GetDouble();
            DeltaTLS = GetDouble();
            DeltaTLSF = GetDouble();
            IONTime = GetDouble();
            WN_T = GetByte();
            WN_LSF = GetByte();
            DN = GetByte();
        }

        public void Save(String path)
        {
            using (FileStream f = new FileStream(string.Format("{0}Ion", path), FileMode.Create))
            {
                STIMOutputFramer framer = new STIMOutputFramer();
                for (Int32 i = 0; i < 4; ++i)
                {
                    framer.AppendFloat((Single)Alpha[i]);
                }
                for (Int32 i = 0; i < 4; ++i)
                {
                    framer.AppendFloat((Single)Beta[i]);
                }
                framer.AppendByte(0x01);
                framer.PrepareForTransmission(0x08, 0x00);
                framer.Write(f);
            }

            using (FileStream f = new FileStream(string.Format("{0}UTC", path), FileMode.Create))
            {
                STIMOutputFramer framer = new STIMOutputFramer();
                framer.AppendDouble(A_0);
                framer.AppendFloat((Single)A_1);
                framer.AppendFloat((Single)T_0T);
                // Int16 casts truncate toward zero, so 17.9 is written as 17.
                framer.AppendShort((Int16)DeltaTLS);
                // Only WN_T is widened. With GPS.CurrentWeekNumber set to 2100 the stored
                // adjustment is 2048, so 52 becomes 2100. While the adjustment is 0, as before
                // CurrentWeekNumber is set, 0 is written instead. WN_LSF and DN go out as their
                // raw byte values.
                framer.AppendShort(GPS.ExtendGPSWeekNumberFrom8To16(WN_T));
                framer.AppendShort(WN_LSF);
                framer.AppendShort(DN);
                framer.AppendShort((Int16)DeltaTLSF);
                framer.AppendByte(0x01);
                framer.PrepareForTransmission(0x07, 0x00);
                framer.Write(f);
            }
        }
    }
}
