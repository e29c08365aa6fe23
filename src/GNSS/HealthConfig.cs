/*
 * Reads a GPS health record from bytes: the week number, the time and 32 per-satellite values, in
 * that order. Save writes it as a framed packet with ID 0x0A, with the per-satellite values placed
 * between the week and the time.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    public class HealthConfig : FieldWrangler
    {
        private Byte WeekNumberOfHealth;
        private Byte RawTimeOfHealth;
        private Byte[] PerSVHealth;

        public HealthConfig(Byte[] data)
        {
            this.Endianize = BitConverter.IsLittleEndian;
            this.Data = data;
            WeekNumberOfHealth = GetByte();
            RawTimeOfHealth = GetByte();
            PerSVHealth = new Byte[GPS.MaximumSVNum];
            GetBlock(PerSVHealth, GPS.MaximumSVNum);
        }

        public void Save(String path)
        {
            // The suffix is appended with no separator, so "C:\out\" gives "C:\out\Alh". An
            // existing file is overwritten.
            using (FileStream f = new FileStream(string.Format("{0}Alh", path), FileMode.Create))
            {
                STIMOutputFramer framer = new STIMOutputFramer();
                framer.AppendByte(WeekNumberOfHealth);
                framer.AppendBlock(PerSVHealth);
                framer.AppendByte(RawTimeOfHealth);
                framer.PrepareForTransmission(0x0A, 0x00);
                framer.Write(f);
            }
        }
    }
}
