/*
 * Parses Intel HEX text into a fixed-size memory image, then reads identification strings and a
 * checksum from that image. The constructor checks each record's checksum and copies data records
 * into a 64 KB buffer prefilled with 0xFF, tracking the lowest start and highest end address. It
 * then copies size bytes from the start into Data. Any error goes to Logger.Log and leaves Data
 * null. Version, BuildID, BuildTime and Fletcher16 therefore need a successful parse; after a
 * failed one, they throw.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Mini_Me_Calibration
{
    class HexFileReader
    {
        /// <summary>
        /// The address of Data[0], which is the lowest address of any data record; it is 0 if
        /// parsing failed.
        /// </summary>
        public UInt16 Start_Address
        {
            get;
            private set;
        }

        public UInt16 Byte_Count
        {
            get;
            private set;
        }

        /// <summary>
        /// Exactly size bytes long; bytes no record set stay 0xFF.
        /// </summary>
        public Byte[] Data
        {
            get;
            private set;
        }

        public String Version
        {
            get
            {
                StringBuilder sb = new StringBuilder(10);
                // Version needs both bytes at 0x6FD0 and 0x6FD1; example: bytes 2 and 5 give
                // "2.005". An image too short, or starting above 0x6FD0, gives "".
                if (Start_Address <= 0x6FD0 && Data.Length > (0x6FD1 - Start_Address))
                {
                    sb.AppendFormat("{0}.{1:d3}", Data[0x6FD0 - Start_Address], Data[0x6FD1 - Start_Address]);
                }
                return sb.ToString();
            }
        }

        public String BuildID
        {
            get
            {
                StringBuilder sb = new StringBuilder(14);
                // Reads up to 14 characters from 0x6FD2, stopping at a zero byte or the end of
                // Data; an image starting above 0x6FD2 gives "".
                for (UInt32 i = 0; i < 14 && Start_Address <= 0x6FD2 && Data.Length > (0x6FD2 - Start_Address + i); ++i)
                {
                    Char c = (Char)Data[0x6FD2 - Start_Address + i];
                    if (c == 0x00)
                    {
                        break;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }
        }

        public String BuildTime
        {
            get
            {
                StringBuilder sb = new StringBuilder(14);
                // Reads up to 32 characters from 0x6FE0; the builder capacity of 14 only sets the
                // starting size. An image starting above 0x6FE0 gives "".
                for (UInt32 i = 0; i < 32 && Start_Address <= 0x6FE0 && Data.Length > (0x6FE0 - Start_Address + i); ++i)
                {
                    Char c = (Char)Data[0x6FE0 - Start_Address + i];
                    if (c == 0x00)
                    {
                        break;
                    }
                    sb.Append(c);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Parses two characters as one hex byte, so 'A' and 'F' give 0xAF. A parse failure returns
        /// false with 0 instead of throwing.
        /// </summary>
        private Boolean CharsToByte(Char h, Char l, out Byte value)
        {
            try
            {
                value = Byte.Parse(String.Format("{0}{1}", h, l), System.Globalization.NumberStyles.HexNumber);
                return true;
            }
            catch
            {
                value = 0x00;
                return false;
            }
        }

        /// <summary>
        /// Keeps two running sums modulo 255 over every byte of Data, padding included, and places
        /// s2 in the high byte. Bytes 0x01 and 0x02 leave s1 at 3 and s2 at 4, giving 0x0403.
        /// </summary>
        public UInt16 Fletcher16()
        {
            UInt16 s1 = 0;
            UInt16 s2 = 0;

            if (Data == null)
            {
                throw new Exception("Fletcher16() called without data.");
            }
            foreach (Byte b in Data)
            {
                s1 = (UInt16)((s1 + b) % 0x00FF);
                s2 = (UInt16)((s2 + s1) % 0x00FF);
            }
            return (UInt16)(s2 << 8 | s1);
        }

        /// <summary>
        /// Opens the file and passes it to the other constructor, which closes it on both success
        /// and failure.
        /// </summary>
        public HexFileReader(String path, UInt16 size)
            : this(new StreamReader(path), size)
        {
            
        }

        /// <summary>
        /// size is the length of the resulting image, not of the file.
        /// </summary>
        public HexFileReader(StreamReader file, UInt16 size)
        {
            Data = null;
            // A start above the end marks that no data record has been seen yet.
            UInt16 start_address = 0xFFFF;
            UInt16 end_address = 0x00;
            // One byte for each 16-bit address, with 0xFF left in every byte that no record sets.
            Byte[] prefill = new Byte[0x10000];
            for (Int32 i = 0; i < 0x10000; ++i)
            {
                prefill[i] = 0xFF;
            }
            try
            {
                while (!file.EndOfStream)
                {
                    String line = file.ReadLine();
                    Char[] str = line.ToCharArray();
                    if (str.Length == 0)
                    {
                        continue;
                    }
                    
                    // Kept in a Byte, so the sum wraps modulo 256.
                    Byte CheckSum = 0;
                    if (str[0] != ':')
                    {
                        throw new Exception("Invalid start symbol");
                    }
                    
                    Byte count;
                    // A line too short for the field being read throws IndexOutOfRangeException,
                    // which the catch below handles like the format errors.
                    if (!CharsToByte(str[1], str[2], out count))
                    {
                        throw new Exception("Count error");
                    }
                    CheckSum += count;
                    
                    Byte addrh;
                    Byte addrl;
                    if (!CharsToByte(str[3], str[4], out addrh) || !CharsToByte(str[5], str[6], out addrl))
                    {
                        throw new Exception("Address error");
                    }
                    CheckSum += (Byte)(addrh + addrl);
                    UInt16 addr = (UInt16)((addrh << 8) + addrl);

                    Byte type;
                    if (!CharsToByte(str[7], str[8], out type))
                    {
                        throw new Exception("Type error");
                    }
                    CheckSum += type;

                    Byte[] data = new Byte[count];
                    for (Int32 i = 0; i < count; ++i)
                    {
                        if (!CharsToByte(str[9 + (i * 2)], str[10 + (i * 2)], out data[i]))
                        {
                            throw new Exception("Data error");
                        }
                        CheckSum += data[i];
                    }

                    // The two's complement of the byte sum, which a valid record carries as its
                    // last field. For :0300300002337A1E the sum 0xE2 gives 0x1E.
                    CheckSum = (Byte)(~(CheckSum) + 1);

                    Byte cs_str;
                    if (!CharsToByte(str[9 + (count * 2)], str[10 + (count * 2)], out cs_str))
                    {
                        throw new Exception("Checksum error");
                    }

                    if (CheckSum != cs_str)
                    {
                        throw new Exception("Checksum mismatch");
                    }

                    // Only data and end-of-file records are acted on. Type 2 and any other types
                    // are skipped, so addresses stay 16-bit.
                    switch (type)
                    {
                        case 0x00:
                            // Data Type
                            if (end_address <= start_address)
                            {
                                // The first data record resets both bounds to its own address.
                                start_address = addr;
                                end_address = addr;
                            }
                            if (addr < start_address)
                            {
                                start_address = addr;
                            }

                            for (Int32 i = 0; i < count; ++i)
                            {
                                prefill[addr + i] = data[i];
                            }
                            // end_address is one past the last byte written, so 16 bytes at 0x1000
                            // give 0x1010.
                            if (addr + count > end_address)
                            {
                                end_address = (UInt16)(addr + count);
                            }
                            continue;
                        // EndOfStream is checked after this line has been read, so any later line,
                        // even an empty one, fails the parse.
                        case 0x01:
                            // End-of-file
                            if (!file.EndOfStream)
                            {
                                throw new Exception("Type 1 record must be last line of file!");
                            }
                            continue;
                        case 0x02:
                        // Extended segment
                        default:
                            // Not supported
                            continue;
                    }
                }
                // The span from the lowest byte to one past the highest must fit in size. A
                // shorter span leaves the rest of the image as 0xFF.
                if (size < (end_address - start_address))
                {
                    throw new Exception("Image too large.");
                }

                Start_Address = start_address;
                Byte[] ret = new Byte[size];
                for (Int32 i = 0; i < size; ++i)
                {
                    ret[i] = prefill[start_address + i];
                }
                Data = ret;
                file.Close();
            }
            catch (Exception e)
            {
                // Errors are logged, not rethrown, so Data stays null and Start_Address stays 0.
                Logger.Log("Error parsing hex file: " + e.ToString());
                file.Close();
            }
        }

    }

    
}
