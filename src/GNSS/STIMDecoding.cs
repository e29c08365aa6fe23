/*
 * Builds outgoing controller packets and decodes incoming ones by moving a byte cursor through
 * each payload. Each outgoing command class passes a packet ID and sub-ID to STIMOutPacket, whose
 * constructor creates a new STIMOutputFramer. The subclass constructor then appends its payload to
 * that framer, and Send later frames the packet and writes it to a stream. Incoming frames go
 * through STIMInPacket.Decode, which picks a response class by packet ID. That class's constructor
 * reads its fields through the FieldWrangler cursor it inherits, so the order of its Get calls is
 * the wire layout. SNRList and PRNList turn measurement sets into filterable per-signal SNR items
 * and a sorted set of distinct PRNs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace Brimeto.LORVAREL.GNSS
{
    /// <summary>
    /// The base STIMOutPacket encapsulates the preparation of 
    /// and output to the serial io stream of an STIM packet transmission.
    /// </summary>
    public class STIMOutPacket
    {
        /// <summary>
        /// The packet ID and sub-ID are fixed at construction and are used only when Send hands
        /// them to the framer.
        /// </summary>
        byte m_PacketID;
        byte m_SubPacketID;

        /// STIMFramer prepares the packet for transmission.
        protected STIMOutputFramer m_STIMFramer;
 
        /// <summary>
        /// The framer is created here, before any derived constructor body runs, so subclasses can
        /// append payload in their own constructors. Each packet object owns its own framer.
        /// </summary>
        public STIMOutPacket(byte ID, byte subID)
        {
             m_STIMFramer = new STIMOutputFramer();
             m_PacketID = ID;
             m_SubPacketID = subID;            
        }

        /// <summary>
        /// Payload must already be appended before this is called. The stored IDs go to
        /// PrepareForTransmission first, and only then does Write send the framer's contents to the
        /// stream. Calling Send again runs both steps again on the same framer.
        /// </summary>
        public virtual void Send(Stream s)
        {
             if (m_PacketID == 126 && m_SubPacketID == 2)
             {
                 Console.WriteLine("BREAK HERE");
             }

             m_STIMFramer.PrepareForTransmission(m_PacketID, m_SubPacketID);
             m_STIMFramer.Write(s);
        }
    }

    /// <summary>
    /// Takes no payload. The framer holds only what the constructor gives it, which here is
    /// nothing, so Send emits just the ID pair.
    /// </summary>
    public class RequestAck : STIMOutPacket
    {
        public RequestAck()
            : base(215, 0)
        {
        }
    }

    public class RequestPlatformGet : STIMOutPacket
    {
        public RequestPlatformGet()
            : base(207, 1)
        {
        }
    }

    public class RequestHealthGet : STIMOutPacket
    {
        public RequestHealthGet()
            : base(201, 1)
        {
        }
    }

    /// <summary>
    /// The caller's mode byte goes straight into the sub-ID slot rather than the payload, and its
    /// value is not checked.
    /// </summary>
    public class CommandPointerSet : STIMOutPacket
    {
        public CommandPointerSet(byte mode)
            : base(124, mode)
        {
        }
    }

    /// <summary>
    /// Each overload takes the sub-ID from the CalItem cast to a byte. It appends payload only for
    /// the items its switch lists; any other item produces a packet with an empty payload.
    /// </summary>
    public class CommandCalibrationPut : STIMOutPacket
    {
        public CommandCalibrationPut(CalItem item, CalMode value)
            : base(125, (byte)item)
        {
            // Only eMode carries a CalMode payload, and it is sent as a single byte.
            switch( item )
            {
                case CalItem.eMode:
                    m_STIMFramer.AppendByte((byte)value);
                    break;
                default:
                    break;
            }
        }

        public CommandCalibrationPut(CalItem item, uint[] value)
            : base(125, (byte)item)
        {
            // Only for eScaleOffset is every uint appended in order, four bytes each before
            // stuffing. An empty array adds nothing, and a null array throws when the foreach
            // starts.
            switch( item )
            {
                case CalItem.eScaleOffset:
                    foreach( uint dword in value )
                    {
                        m_STIMFramer.AppendUint(dword);
                    }
                    break;
                default:
                    break;
            }
        }

        public CommandCalibrationPut(CalItem item, byte[] value)
            : base(125, (byte)item)
        {
            // The four block items append the array unchanged apart from stuffing. For
            // eSensitivity or any other item the array is ignored and nothing is appended.
            switch( item )
            {
                case CalItem.eTemperatureCompensation:
                    m_STIMFramer.AppendBlock(value);
                    break;
                case CalItem.eStrengthCompensation:
                    m_STIMFramer.AppendBlock(value);
                    break;
                case CalItem.ePointerPattern:
                    m_STIMFramer.AppendBlock(value);
                    break;
                case CalItem.eSerial:
                    m_STIMFramer.AppendBlock(value);
                    break;
                case CalItem.eSensitivity:
                    break;
                default:
                    break;
            }
        }

        public CommandCalibrationPut(CalItem item, ushort value)
            : base(125, (byte)item)
        {
            // eMode is narrowed to its low byte, so 0x0102 sends 0x02. The power, width and
            // sensitivity items send both bytes through AppendUshort. eScaleOffset,
            // ePointerPattern and any other item send no payload.
            switch( item )
            {
                case CalItem.eMode:
                    m_STIMFramer.AppendByte((byte)value);
                    break;
                case CalItem.eOutputPower:
                    m_STIMFramer.AppendUshort(value);
                    break;
                case CalItem.ePointerPower:
                    m_STIMFramer.AppendUshort(value);
                    break;
                case CalItem.ePointerWidth:
                    m_STIMFramer.AppendUshort(value);
                    break;
                case CalItem.eSensitivity:
                    m_STIMFramer.AppendUshort(value);
                    break;
                case CalItem.eScaleOffset:
                    break;
                case CalItem.ePointerPattern:
                    break;
                default:
                    break;
            }
        }
    }

    public class RequestCalibrationGet : STIMOutPacket
    {
        /// <summary>
        /// Without an offset and count, the request carries only the ID pair.
        /// </summary>
        public RequestCalibrationGet(CalItem item)
            : base(219, (byte)item)
        {
        }

        public RequestCalibrationGet(CalItem item, ushort offset, ushort count)
            : base(219, (byte)item)
        {
            // Offset and count are cast to short only to reuse AppendShort, and the bits do not
            // change. For example, 40000 (0x9C40) is sent as the same two bytes as -25536.
            m_STIMFramer.AppendShort((short)offset);
            m_STIMFramer.AppendShort((short)count);
        }
    }

    public class CommandMeasurementSet : STIMOutPacket
    {
        /// <summary>
        /// The argument becomes the sub-ID, not payload.
        /// </summary>
        public CommandMeasurementSet(byte continuous)
            : base(123, continuous)
        {
        }
    }

    public class CommandFirmwarePut : STIMOutPacket
    {
        public CommandFirmwarePut(FwItem item, byte[] value)
            : base(126, (byte)item)
        {
            // eStart and eData both append the array as one block; any other FwItem value produces
            // a packet with no payload.
            switch( item )
            {
                case FwItem.eStart:
                    m_STIMFramer.AppendBlock(value);
                    break;
                case FwItem.eData:
                    m_STIMFramer.AppendBlock(value);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// The fieldwrangler reads and writes data structures into network order and supports the 
    /// STIM series of controllers' missing value byte convention.
    /// </summary>
    public class FieldWrangler
    {
        /// <summary>
        /// One cursor is shared by reads and writes. Every successful Get or Append moves it
        /// forward, and Reset sets it back to zero without touching Data.
        /// </summary>
        int m_Offset;

        /// <summary>
        /// FieldWrangler never assigns this itself. A derived class must set it before any Offset,
        /// Get or Append call, because each of those reads Data.Length.
        /// </summary>
        public byte[] Data { get; protected set; }

        /// <summary>
        /// When true, multi-byte reads reverse the bytes before conversion and appends reverse them
        /// after. BitConverter works in host order, so on a little-endian host true means
        /// big-endian data.
        /// </summary>
        public bool Endianize { get; set; }
        /// <summary>
        /// Appends write any byte equal to this value twice. A value above 255 can never equal a
        /// byte, so the default UInt32.MaxValue turns stuffing off.
        /// </summary>
        public uint StuffByte { get; set; }

        public FieldWrangler()
        {
            Endianize = false;
            StuffByte = UInt32.MaxValue;

            m_Offset = 0;
        }

        public void Reset()
        {
            m_Offset = 0;
        }

        // return true if the arithmetic is OK based on the length of the data structure being probed.
        public bool Offset(uint offset)
        {
            // An int plus a uint is evaluated as a long, so a very large offset cannot wrap around
            // and pass the check. A jump that lands exactly on Data.Length is allowed and leaves
            // the cursor at the end.
            if (m_Offset + offset <= Data.Length)
            {
                m_Offset += (int)offset;
                return true;
            }

            return false;
        }

        public int Size
        {
            // Reports the cursor, which is the count of bytes read or written so far, not the
            // length of Data.
            get
            {
                return m_Offset;
            }
        }

        byte[] EndianizeSubData(int length)
        {
            // Copies length bytes starting at the cursor and reverses them without moving the
            // cursor; callers move it afterwards. The caller's bounds check keeps the copy inside
            // Data.
            byte[] dst = new byte[length];

            Buffer.BlockCopy(Data, m_Offset, dst, 0, length);

            Array.Reverse(dst);
            
            return dst;
        }

        void EndianizeBytes(byte[] b)
        {
            // Reverses the array in place, so the caller's array itself is changed. The append
            // methods pass only arrays they have just built.
            if (Endianize)
            {
                Array.Reverse(b);
            }
        }

        byte[] GetStuffedBytes(byte[] input)
        {
            // Works in two passes. The first counts matches so the result can be sized exactly,
            // and the second copies each byte, writing matching bytes twice. With StuffByte 0x10,
            // {0x01,0x10,0x02} becomes {0x01,0x10,0x10,0x02}.
            int count = 0;
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == StuffByte)
                    count++;
            }

            byte[] res = new byte[input.Length + count];


            int j = 0;
            for (int i = 0; i < input.Length; i++)
            {
                res[j++] = input[i];
                if (input[i] == StuffByte)
                    res[j++] = input[i];
            }

            return res;
        }

        // READ METHODS MOVE READ POINTER /////////////////////////////////////////////////////
        public uint GetUint()
        {
            // The numeric Get methods all follow this pattern. If enough bytes remain, they
            // convert and advance; otherwise they return zero and leave the cursor alone, so a
            // short frame yields zeros for its trailing fields instead of throwing.
            if (m_Offset + 4 <= Data.Length)
            {
                // With Endianize, the four bytes are copied and reversed first; without it, they
                // are read in host order directly from Data.
                uint res = ((Endianize) ? BitConverter.ToUInt32(EndianizeSubData(4), 0) : BitConverter.ToUInt32(Data, m_Offset));
                m_Offset += 4;
                return res;
            }

            return 0;
        }

        public ushort GetUshort()
        {
            if (m_Offset + 2 <= Data.Length)
            {
                ushort res = ((Endianize) ? BitConverter.ToUInt16(EndianizeSubData(2), 0) : BitConverter.ToUInt16(Data, m_Offset));
                m_Offset += 2;
                return res;
            }
            
            return 0;
        }

        public Int64 GetInteger6()
        {
            // A six-byte signed integer is assembled in an eight-byte buffer so that
            // BitConverter.ToInt64 can read it.
            if (m_Offset + 6 <= Data.Length)
            {
                Int64 res = 0;
                if (Endianize == true)
                {
                    byte[] temp = new byte[8];
                    // On a little-endian host, wire bytes FF FF FF FF FF FE reverse to FE FF FF FF
                    // FF FF. temp[5] is then 0xFF, and the fill below makes the result -2.
                    Buffer.BlockCopy(EndianizeSubData(6), 0, temp, 0, 6);
                    // After reversal, temp[5] is the most significant byte. Its top bit (the sign)
                    // set fills the upper two bytes with 0xFF before the 64-bit conversion.
                    // The unreversed branch never extends the sign.
                    if ((temp[5] & 0x80) > 0)
                    {
                        temp[6] = temp[7] = 0xFF;
                    }

                    res = BitConverter.ToInt64(temp, 0);
                }
                else
                {
                    byte[] temp = new byte[8];
                    // The top two bytes stay zero, so on a little-endian host the result lies
                    // between 0 and 281474976710655.
                    Buffer.BlockCopy(Data, m_Offset, temp, 0, 6);
                    res = BitConverter.ToInt64(temp, 0);
                }
                
                m_Offset += 6;
                return res;
            }
            
            return 0L;
        }

        public long GetInteger3()
        {
            // Works the same way as GetInteger6, but with three bytes assembled into four for
            // ToInt32.
            if (m_Offset + 3 <= Data.Length)
            {
                long res = 0;
                if (Endianize == true)
                {
                    byte[] temp = new byte[4];
                    Buffer.BlockCopy(EndianizeSubData(3), 0, temp, 0, 3);
                    // After reversal temp[2] is the most significant byte, and its top bit fills
                    // temp[3] with 0xFF. Wire bytes FF FF FE therefore give -2, and 00 00 05 give
                    // 5.
                    if ((temp[2] & 0x80) > 0)
                    {
                        temp[3] = 0xFF;
                    }

                    res = BitConverter.ToInt32(temp, 0);
                }
                else
                {
                    byte[] temp = new byte[4];
                    // There is no sign fill here, so on a little-endian host the result falls
                    // between 0 and 16777215.
                    Buffer.BlockCopy(Data, m_Offset, temp, 0, 3);
                    res = BitConverter.ToInt32(temp, 0);
                }

                m_Offset += 3;
                return res;
            }

            return 0;
        }

        public short GetShort()
        {
            if (m_Offset + 2 <= Data.Length)
            {
                short res = ((Endianize) ? BitConverter.ToInt16(EndianizeSubData(2), 0) : BitConverter.ToInt16(Data, m_Offset));
                m_Offset += 2;
                return res;
            }

            return 0;
        }

        public int GetInteger()
        {
            if (m_Offset + 4 <= Data.Length)
            {
                int res = ((Endianize) ? BitConverter.ToInt32(EndianizeSubData(4), 0) : BitConverter.ToInt32(Data, m_Offset));
                m_Offset += 4;
                return res;
            }

            return 0;
        }

        public ushort GetWord()
        {
            // Reads the same bytes and returns the same result as GetUshort.
            if (m_Offset + 2 <= Data.Length)
            {
                ushort res = ((Endianize) ? BitConverter.ToUInt16(EndianizeSubData(2), 0) : BitConverter.ToUInt16(Data, m_Offset));
                m_Offset += 2;
                return res;
            }

            return 0;
        }

        public double GetDouble()
        {
            if (m_Offset + 8 <= Data.Length)
            {
                double res = ((Endianize) ? BitConverter.ToDouble(EndianizeSubData(8), 0) : BitConverter.ToDouble(Data, m_Offset));
                m_Offset += 8;
                return res;
            }

            return 0;
        }

        public float GetFloat()
        {
            if (m_Offset + 4 <= Data.Length)
            {
                float res = ((Endianize) ? BitConverter.ToSingle(EndianizeSubData(4), 0) : BitConverter.ToSingle(Data, m_Offset));
                m_Offset += 4;
                return res;
            }

            return 0f;
        }

        public byte GetByte()
        {
            if (m_Offset + 1 <= Data.Length)
            {
                // A single byte needs no reordering, so Endianize does not apply.
                return Data[m_Offset++];
            }

            return 0;
        }

        public void GetBlock(byte[] dst, int size)
        {
            // A block that would run past the end is skipped entirely: dst keeps its previous
            // contents and the cursor does not move.
            if (m_Offset + size <= Data.Length)
            {
                Buffer.BlockCopy(Data, m_Offset, dst, 0, size);
                m_Offset += size;
            }
        }

        public Boolean GetBool()
        {
            if (m_Offset + 1 <= Data.Length)
            {
                // ToBoolean treats any nonzero byte as true.
                Boolean res = BitConverter.ToBoolean(Data, m_Offset);
                m_Offset++;

                return res;
            }

            return false;
        }

        // WRITE METHODS MOVE WRITE POINTER ///////////////////////////////////////////////////////
        public void AppendDouble(double d)
        {
            byte[] abyte;

            if (StuffByte <= 255)
                abyte = GetStuffedBytes(BitConverter.GetBytes(d));
            else
                abyte = BitConverter.GetBytes(d);

            // The bytes are stuffed before they are reversed. After reversal they are copied only
            // if they fit with at least one byte of Data left over; otherwise nothing is written,
            // the cursor stays put and no error is reported.
            EndianizeBytes(abyte);

            // copy src -> dst
            if (m_Offset + abyte.Length < Data.Length)
            {
                Buffer.BlockCopy(abyte, 0, Data, m_Offset, abyte.Length);
                m_Offset += abyte.Length;
            }
        }

        public void AppendFloat(float f)
        {
            byte[] abyte;

            // Follows the same steps as AppendDouble, starting from four bytes.
            if (StuffByte <= 255)
                abyte = GetStuffedBytes(BitConverter.GetBytes(f));
            else
                abyte = BitConverter.GetBytes(f);

            EndianizeBytes(abyte);

            // copy src -> dst
            if (m_Offset + abyte.Length < Data.Length)
            {
                Buffer.BlockCopy(abyte, 0, Data, m_Offset, abyte.Length);
                m_Offset += abyte.Length;
            }
        }
    
		public void AppendShort(short s)
        {
            byte[] abyte;

            // With StuffByte 0x10 on a little-endian host, 0x0010 becomes {0x10,0x00}, is stuffed
            // to {0x10,0x10,0x00}, and with Endianize is reversed to {0x00,0x10,0x10}. The doubled
            // pair stays adjacent after reversal.
            if (StuffByte <= 255)
                abyte = GetStuffedBytes(BitConverter.GetBytes(s));
            else
                abyte = BitConverter.GetBytes(s);

            EndianizeBytes(abyte);

            // copy src -> dst
            if (m_Offset + abyte.Length < Data.Length)
            {
                Buffer.BlockCopy(abyte, 0, Data, m_Offset, abyte.Length);
                m_Offset += abyte.Length;
            }
        }

        public void AppendUshort(ushort s)
        {
            byte[] abyte;

            // Writes the same bytes as AppendShort for the same bit pattern. AppendWord produces
            // identical output.
            if (StuffByte <= 255)
                abyte = GetStuffedBytes(BitConverter.GetBytes(s));
            else
                abyte = BitConverter.GetBytes(s);

            EndianizeBytes(abyte);

            // copy src -> dst
            if (m_Offset + abyte.Length < Data.Length)
            {
                Buffer.BlockCopy(abyte, 0, Data, m_Offset, abyte.Length);
                m_Offset += abyte.Length;
            }
        }

        public void AppendUint(uint i)
        {
            byte[] abyte;

            // Four bytes before stuffing, growing to as many as eight when every byte equals
            // StuffByte.
            if (StuffByte <= 255)
                abyte = GetStuffedBytes(BitConverter.GetBytes(i));
            else
                abyte = BitConverter.GetBytes(i);

            EndianizeBytes(abyte);

            // copy src -> dst
            if (m_Offset + abyte.Length < Data.Length)
            {
                Buffer.BlockCopy(abyte, 0, Data, m_Offset, abyte.Length);
                m_Offset += abyte.Length;
            }
        }

        public void AppendInteger(int i)
        {
            byte[] abyte;

            if (StuffByte <= 255)
                abyte = GetStuffedBytes(BitConverter.GetBytes(i));
            else
                abyte = BitConverter.GetBytes(i);

            EndianizeBytes(abyte);

            // copy src -> dst
            if (m_Offset + abyte.Length < Data.Length)
            {
                Buffer.BlockCopy(abyte, 0, Data, m_Offset, abyte.Length);
                m_Offset += abyte.Length;
            }
        }

        public void AppendWord(ushort s)
        {
            byte[] abyte;

            if (StuffByte <= 255)
                abyte = GetStuffedBytes(BitConverter.GetBytes(s));
            else
                abyte = BitConverter.GetBytes(s);

            EndianizeBytes(abyte);

            // copy src -> dst
            if (m_Offset + abyte.Length < Data.Length)
            {
                Buffer.BlockCopy(abyte, 0, Data, m_Offset, abyte.Length);
                m_Offset += abyte.Length;
            }
        }

        public void AppendByte(byte b)
        {
            // Writes into Data directly instead of calling GetStuffedBytes, but still doubles the
            // byte when it equals StuffByte. The guard requires more than four free bytes after
            // the cursor; otherwise nothing is written.
            if (m_Offset + 4 < Data.Length)
            {
                Data[m_Offset++] = b;

                if (StuffByte <= 255 && b == StuffByte)
                    Data[m_Offset++] = b;
            }
        }

        public void AppendBlock(byte[] block)
        {
            byte[] stuffedblock;

            // There is no Endianize step, so the block keeps its byte order. The fit check applies
            // to the stuffed length, so a block that would fit unstuffed can be left out once
            // stuffing lengthens it.
            if (StuffByte <= 255)
                stuffedblock = GetStuffedBytes(block);
            else
                stuffedblock = block;

            // copy src -> dst
            if (m_Offset + stuffedblock.Length < Data.Length)
            {
                Buffer.BlockCopy(stuffedblock, 0, Data, m_Offset, stuffedblock.Length);
                m_Offset += stuffedblock.Length;
            }
        }

    }

    /// <summary>
    /// The STIMInPacket base class supports the decoding of incoming packets from 
    /// STIM series controllers.
    /// </summary>
    public class STIMInPacket : FieldWrangler
    {
        /// <summary>
        /// Public copies of the frame's IDs, which Decode and ToString switch on.
        /// </summary>
        public byte m_PacketID;
        public byte m_SubPacketID;
        
        public STIMInPacket(STIMFrameEventArgs frame)
        {
            // Reverses multi-byte reads exactly when the host is little-endian, which means the
            // frame is read as big-endian. Data refers to whatever array frame.Data returns; no
            // copy is made here.
            Endianize = BitConverter.IsLittleEndian;
            
            m_PacketID = frame.PacketID;
            m_SubPacketID = frame.SubPacketID;
            Data = frame.Data;
        }

        public STIMInPacket(STIMFrameEventArgs frame, bool littleEndian)
        {
            // Every response class in this file passes false, so their fields are read in host
            // byte order.
            Endianize = littleEndian;
            
            m_PacketID = frame.PacketID;
            m_SubPacketID = frame.SubPacketID;
            Data = frame.Data;
        }

        public static Boolean Decode(STIMFrameEventArgs e, out STIMInPacket packet)
        {
            // Constructing the chosen class parses the whole payload at once. Unlisted packet IDs
            // return false and leave packet null, and the sub-ID plays no part in choosing the
            // class.
            packet = null;
            switch( e.PacketID )
            {
                case 17:
                    packet = new ResponsePacketAck(e);
                    break;
                case 18:
                    packet = new ResponsePacketPlatform(e);
                    break;
                case 15:
                    packet = new ResponsePacketHealth(e);
                    break;
                case 27:
                    packet = new ResponsePacketError(e);
                    break;
                case 34:
                    packet = new ResponsePacketDebug(e);
                    break;
                case 33:
                    packet = new ResponsePacketCalibration(e);
                    break;
                case 35:
                    packet = new ResponsePacketLaserDistance(e);
                    break;
                default:
                    return false;
            }
            return true;
        }

        public string ToString()
        {
            // Hides object.ToString instead of overriding it, so the text returned depends on the
            // static type of the reference. Each case casts to its subclass and calls that class's
            // own hiding ToString. IDs 33 and 35 use the default format, such as "PID: 35; SID:
            // 0".
            switch (this.m_PacketID)
            {
                case 17:
                    ResponsePacketAck ack = this as ResponsePacketAck;
                    return ack.ToString();
                case 18:
                    ResponsePacketPlatform pp = this as ResponsePacketPlatform;
                    return pp.ToString();
                case 15:
                    ResponsePacketHealth health = this as ResponsePacketHealth;
                    return health.ToString();
                case 27:
                    ResponsePacketError err = this as ResponsePacketError;
                    return err.ToString();
                case 34:
                    ResponsePacketDebug dbg = this as ResponsePacketDebug;
                    return dbg.ToString();
                default:
                    return string.Format("PID: {0}; SID: {1}", this.m_PacketID, this.m_SubPacketID);
            }
        }
    }

    /// <summary>
    /// The ResponsePacketAck acknowledges a packet sent to the controller.
    /// </summary>
    public class ResponsePacketAck : STIMInPacket
    {
        public enum ReasonEnum : uint
        {
            /// <summary>
            /// Members take the implicit values 0 to 9 in declaration order, with eOk as 0. A
            /// Reason outside that range keeps its numeric value.
            /// </summary>
            eOk,
            eDecodeError,
            eNoGps,
            eNotSupported,
            eNoSpace,
            eInvalidParameter,
            eInvalidPacketType,
            eInvalidPacketLength,
            eInvalidPacketChecksum,
            eInvalidPacketEnd
        } ;

        public byte PacketId { get; set; }
        public byte SubPacketId { get; set; }
        public Boolean Status { get; set; }
        public ReasonEnum Reason { get; set; }
        
        public ResponsePacketAck(STIMFrameEventArgs e)
            : base(e, false)
        {
            // The layout is byte, byte, bool and a four-byte uint, seven bytes in all. Missing
            // trailing bytes read as zero, so a truncated ack reports Status false and Reason eOk.
            PacketId = GetByte(); 
            SubPacketId = GetByte();
            Status = GetBool();
            Reason = (ReasonEnum)GetUint();
        }

        public string ToString()
        {
            return string.Format("Ack: {0} {1} {2} {3}", PacketId, SubPacketId, Status, Reason);
        }
    }
    
    /// <summary>
    /// The Platform response packet returns an identification exchange and version packet.
    /// </summary>
    public class ResponsePacketPlatform : STIMInPacket
    {
        public byte HardwareVersion { get; set; }
        public byte BootloaderVersionMajor { get; set; }
        public byte BootloaderVersionMinor { get; set; }
        public byte FirmwareVersionMajor { get; set; }
        public byte FirmwareVersionMinor { get; set; }
        public byte[] SerialNumber { get; set; }

        public ResponsePacketPlatform(STIMFrameEventArgs e)
            : base(e, false)
        {
             // Five version bytes are followed by a 16-byte serial. If fewer than 16 bytes remain,
             // SerialNumber stays all zeros.
             HardwareVersion = GetByte(); 
             BootloaderVersionMajor = GetByte();
             BootloaderVersionMinor = GetByte();
             FirmwareVersionMajor = GetByte();
             FirmwareVersionMinor = GetByte();
             SerialNumber = new byte[16];
             GetBlock(SerialNumber, 16);
        }

        public string ToString()
        {
            // Minor versions are zero-padded to three digits, so major 2 with minor 7 prints as
            // 2.007. The serial prints as hyphen-separated hex pairs.
            return string.Format("Platform: {0} {1}.{2:D3} {3}.{4:D3} {5}", HardwareVersion,
                                                                               BootloaderVersionMajor,
                                                                               BootloaderVersionMinor,
                                                                               FirmwareVersionMajor,
                                                                               FirmwareVersionMinor,
                                                                               BitConverter.ToString(SerialNumber));
        }
    }

    /// <summary>
    /// The health packet contains all the information about the controllers status: 
    /// 1. firmware integrity
    /// 2. calibration status
    /// 3. measuring status
    /// 4. pointer status
    /// 5. and any error state encountered during firmware operation.
    /// </summary>
    public class ResponsePacketHealth : STIMInPacket
    {
        public Boolean FirmwareStatus { get; set; }
        public byte CalibrationStatus { get; set; }
        public Boolean TemperatureOk { get; set; }
        public byte Pointer { get; set; }
        public Boolean Measuring { get; set; }
        public byte Reason { get; set; }
        
        public ResponsePacketHealth(STIMFrameEventArgs e)
            : base(e, false)
        {
            // Reads five one-byte fields. Reason is read only when the payload is exactly six
            // bytes long, so five- and seven-byte payloads both leave Reason at 0.
            FirmwareStatus = GetBool();
            CalibrationStatus = GetByte();
            TemperatureOk = GetBool();
            Pointer = GetByte();
            Measuring = GetBool();

            if (e.Data.Length == 6)
                Reason = GetByte();
            else
                Reason = 0;
        }

        public string ToString()
        {
            return string.Format("Health: {0} {1} {2} {3} {4} {5}", FirmwareStatus,
                                                                CalibrationStatus,
                                                                TemperatureOk,
                                                                Pointer,
                                                                Measuring,
                                                                Reason);
        }
    }
    
    /// <summary>
    /// The debug packet returns debug strings from the firmware.
    /// </summary>
    public class ResponsePacketDebug : STIMInPacket
    {
        public uint Timestamp { get; set; }
        public uint TaskId { get; set; }
        public ushort StringLength { get; set; }
        public byte[] String { get; set; }

        public ResponsePacketDebug(STIMFrameEventArgs e)
            : base(e, false)
        {
            // Reads two uints and a ushort length, then copies that many string bytes into a fixed
            // 128-byte buffer. Bytes past StringLength stay zero.
            Timestamp = GetUint();
            TaskId = GetUint();
            StringLength = GetUshort();

            String = new byte[128];
            GetBlock(String, StringLength);
            
        }

        public string ToString()
        {
            // Only the first StringLength bytes are decoded as ASCII, so the buffer's padding is
            // not shown.
            return string.Format("DEBUG: {0}", Encoding.ASCII.GetString(String, 0, StringLength));
        }
    }

    /// <summary>
    /// The error packet contains firmware errors.
    /// </summary>
    public class ResponsePacketError : STIMInPacket
    {
        public uint Timestamp { get; set; }
        public uint ErrorType { get; set; }
        public uint TaskId { get; set; }
        public uint ErrorCode { get; set; }
        public ushort DataLength { get; set; }
        /// <summary>
        /// Hides FieldWrangler.Data. The constructor fills this array, while every Get call still
        /// reads the frame bytes held by the base property.
        /// </summary>
        public byte[] Data { get; set; }
        public Boolean IsAscii { get; set; }

        public ResponsePacketError(STIMFrameEventArgs e)
            : base(e, false)
        {
            // Reads a fixed 147-byte layout: four uints, a ushort, a full 128-byte block whatever
            // DataLength says, and a bool. If the block does not fit, it is skipped, the array
            // stays zero, and IsAscii is read from offset 18, the byte right after DataLength.
            Timestamp = GetUint();
            ErrorType = GetUint();
            TaskId = GetUint();
            ErrorCode = GetUint();
            DataLength = GetUshort();
            Data = new byte[128];
            GetBlock(Data, 128);
            IsAscii = GetBool();
        }

        public string ToString()
        {
            // Prints all 128 bytes of Data as hex, not just DataLength of them.
            return string.Format("ERROR: {0} {1} {2} {3} {4} {5} {6}",
                                 Timestamp,
                                 ErrorType,
                                 TaskId,
                                 ErrorCode,
                                 DataLength,
                                 BitConverter.ToString(Data),
                                 IsAscii);
        }
    }

    /// <summary>
    /// The DistancePacket reports the range to the target.
    /// </summary>
    public class ResponsePacketLaserDistance : STIMInPacket
    {
        /// <summary>
        /// the timestamp reported with the measurement.
        /// </summary>
        public uint Timestamp { get; set; }

        /// <summary>
        /// the distance reported by the controller.
        /// </summary>
        public uint Distance { get; set; }

        /// <summary>
        /// the strength of the returned target as reported by the laser rangefinder.
        /// </summary>
        public uint Strength { get; set; }

        /// <summary>
        /// the temperature of the controller.
        /// </summary>
        public ushort Temperature { get; set; }

        /// <summary>
        /// the error byte reported with the distance; 255 when the packet 
        /// carries no error byte.
        /// </summary>
        public byte Error { get; set; }

        public ResponsePacketLaserDistance(STIMFrameEventArgs e)
            : base(e, false)
        {
            // Three uints and a ushort take fourteen bytes. Error is read only when the frame's
            // Size is 15; any other size gives 255.
            Timestamp = GetUint();
            Distance = GetUint();
            Strength = GetUint();
            Temperature = GetUshort();

            if (e.Size == 15)
                Error = GetByte();
            else
                Error = 255;
        }
    }

    /// <summary>
    /// The calibration response packet returns the calibration data onboard the controller.
    /// </summary>
    public class ResponsePacketCalibration : STIMInPacket
    {
        public byte Mode { get; set; }
        public uint CalScale { get; set; }
        public uint CalOffset { get; set; }
        public ushort EmitterPower { get; set; }
        public ushort PointerPower { get; set; }
        public ushort Sensitivity { get; set; }
        public byte[] Serial { get; set; }
        public ushort PointerWidth { get; set; }
        public byte[] PointerPattern { get; set; }
        public ushort StrengthOffset { get; set; }
        public ushort StrengthCount { get; set; }
        public ushort TemperatureOffset { get; set; }
        public ushort TemperatureCount { get; set; }

        public ResponsePacketCalibration(STIMFrameEventArgs e)
            : base(e, false)
        {
            // The sub-ID, cast to CalItem, selects the single field this payload holds. Every
            // other property keeps its default, and an unknown sub-ID reads nothing.
            switch( (CalItem)e.SubPacketID )
            {
                case CalItem.eMode:
                    Mode = GetByte();
                    break;
                case CalItem.eScaleOffset:
                    CalScale = GetUint();
                    CalOffset = GetUint();
                    break;
                case CalItem.eOutputPower:
                    EmitterPower = GetUshort();
                    break;
                case CalItem.ePointerPower:
                    PointerPower = GetUshort();
                    break;
                case CalItem.eSensitivity:
                    Sensitivity = GetUshort();
                    break;
                case CalItem.eSerial:
                    // Uses fixed 16- and 128-byte blocks; when fewer bytes remain, the arrays stay
                    // zero-filled.
                    Serial = new byte[16];
                    GetBlock(Serial, 16);
                    break;
                case CalItem.ePointerPattern:
                    PointerPattern = new byte[128];
                    GetBlock(PointerPattern, 128);
                    break;
                case CalItem.ePointerWidth:
                    PointerWidth = GetUshort();
                    break;
                case CalItem.eStrengthCompensation:
                    // For both compensation items the payload is an offset and a count, not the
                    // table itself.
                    StrengthOffset = GetUshort();
                    StrengthCount = GetUshort();
                    break;
                case CalItem.eTemperatureCompensation:
                    TemperatureOffset = GetUshort();
                    TemperatureCount = GetUshort();
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Carries a packet decoded from the controller.
    /// </summary>
    public class STIMPacketEventArgs : EventArgs
    {
        public STIMInPacket Packet { get; private set; }
        
        public STIMPacketEventArgs(STIMInPacket packet)
        {
            // Set only here; the private setter keeps handlers from replacing it.
            Packet = packet;
        }
    }

    

    public class SNRList : List<SNRItem>
    {
        /// <summary>
        /// These predicate fields can be passed to List methods such as FindAll or RemoveAll. Each
        /// one tests System and Frequency, and the Not variants below also exclude one Signal
        /// value.
        /// </summary>
        public Predicate<SNRItem> GPSL1 = delegate(SNRItem p)
        {
            return (p.System == GNSS.System.GPS && p.Frequency == GNSS.Frequency.L1);
        };

        public Predicate<SNRItem> GPSL2 = delegate(SNRItem p)
        {
            return (p.System == GNSS.System.GPS && p.Frequency == GNSS.Frequency.L2);
        };

        public Predicate<SNRItem> GlonassL1 = delegate(SNRItem p)
        {
            return (p.System == GNSS.System.GLONASS && p.Frequency == GNSS.Frequency.L1);
        };

        public Predicate<SNRItem> GlonassL2 = delegate(SNRItem p)
        {
            return (p.System == GNSS.System.GLONASS && p.Frequency == GNSS.Frequency.L2);
        };

        public Predicate<SNRItem> GPSL2NotE = delegate(SNRItem p)
        {
            // Only Signal.E is excluded; every other GPS L2 signal matches.
            return (p.System == GNSS.System.GPS && 
                    p.Frequency == GNSS.Frequency.L2 && 
                    p.Signal != GNSS.Signal.E);
        };

        public Predicate<SNRItem> GPSL2NotC = delegate(SNRItem p)
        {
            return (p.System == GNSS.System.GPS &&
                    p.Frequency == GNSS.Frequency.L2 &&
                    p.Signal != GNSS.Signal.L2C_CM_CL);
        };

        public Predicate<SNRItem> GlonassL2NotC = delegate(SNRItem p)
        {
            return (p.System == GNSS.System.GLONASS &&
                    p.Frequency == GNSS.Frequency.L2 &&
                    p.Signal != GNSS.Signal.CA);
        };

        public Predicate<SNRItem> GlonassL2NotP = delegate(SNRItem p)
        {
            return (p.System == GNSS.System.GLONASS &&
                    p.Frequency == GNSS.Frequency.L2 &&
                    p.Signal != GNSS.Signal.P);
        };

         public SNRList(MeasurementSet ms)
        {
            // Adds one item per block whose SNR is above zero. Each item combines the
            // measurement's satellite type, ID and elevation with the block's type, track type and
            // SNR. A measurement with no such block contributes nothing.
            foreach( Measurement m in ms.Measurements)
            {
                foreach( Block b in m.Blocks )
                {
                    if( !(b.SNR > 0) )
                        continue;
                    
                    SNRItem item = new SNRItem(m.SVType,
                                               m.SVID,
                                               b.Type,
                                               b.TrackType,
                                               b.SNR,
                                               m.Elevation);
                    this.Add(item);
                }
            }
        }

        public SNRList(List<SNRItem> list)
        {
            // Adds the given items in their order. A null list makes AddRange throw.
            this.AddRange(list);
        }

        public Predicate<SNRItem> GPSL1Matched(SNRList matched)
        {
            // Membership is checked with List.Contains, so equality follows SNRItem's Equals and
            // each test scans matched from the start.
            return delegate(SNRItem p)
                {
                    return (p.System == GNSS.System.GPS &&
                            p.Frequency == GNSS.Frequency.L1 &&
                            matched.Contains(p));
                };
        }

        public Predicate<SNRItem> GPSL2Matched(SNRList matched)
        {
            return delegate(SNRItem p)
            {
                return (p.System == GNSS.System.GPS &&
                        p.Frequency == GNSS.Frequency.L2 &&
                        matched.Contains(p));
            };
        }

        public Predicate<SNRItem> GlonassL1Matched(SNRList matched)
        {
            return delegate(SNRItem p)
            {
                return (p.System == GNSS.System.GLONASS &&
                        p.Frequency == GNSS.Frequency.L1 &&
                        matched.Contains(p));
            };
        }

        public Predicate<SNRItem> GlonassL2Matched(SNRList matched)
        {
            return delegate(SNRItem p)
            {
                return (p.System == GNSS.System.GLONASS &&
                        p.Frequency == GNSS.Frequency.L2 &&
                        matched.Contains(p));
            };
        }

        public Predicate<SNRItem> AboveMinimumElevation(int elevation)
        {
            return delegate(SNRItem p)
            {
                // Inclusive here and exclusive in BelowMinimumElevation, so the two split any list
                // without overlap. With a threshold of 10, an item at elevation 10 counts as
                // above.
                return p.Elevation >= elevation;
            };
        }

        public Predicate<SNRItem> BelowMinimumElevation(int elevation)
        {
            return delegate(SNRItem p)
            {
                return p.Elevation < elevation;
            };
        }

        public Predicate<SNRItem> SNRFilterIn(float minL1SNR, float maxL1SNR, float minL2SNR, float maxL2SNR)
        {
            return delegate(SNRItem p)
            {
                // Bounds are inclusive for each frequency. An item whose Frequency is neither L1
                // nor L2 never matches.
                return (p.Frequency == GNSS.Frequency.L1 && p.SNR >= minL1SNR && p.SNR <= maxL1SNR) ||
                       (p.Frequency == GNSS.Frequency.L2 && p.SNR >= minL2SNR && p.SNR <= maxL2SNR);
            };
        }

        public Predicate<SNRItem> SNRFilterOut(float minL1SNR, float maxL1SNR, float minL2SNR, float maxL2SNR)
        {
            return delegate(SNRItem p)
            {
                // The complement of SNRFilterIn, but only for L1 and L2 items; other frequencies
                // match neither filter. With L1 bounds of 30 to 50, 29.9 is filtered out and 30 is
                // kept.
                return (p.Frequency == GNSS.Frequency.L1 && (p.SNR < minL1SNR || p.SNR > maxL1SNR)) ||
                       (p.Frequency == GNSS.Frequency.L2 && (p.SNR < minL2SNR || p.SNR > maxL2SNR));
            };
        }

        // THESE CALCULATIONS ARE *NOT* PORTABLE; THEY ARE ONLY VALID 
        // FOR THE PURPOSES OF THE CURRENT HEALTH MONITOR OPERATION.
        public float SNRTotal
        {
            get
            {
                // A plain sum of the stored dB values, not of linear powers.
                float sum = 0.0f;
                foreach( SNRItem item in this )
                {
                    sum += item.SNR;
                }

                return sum;
            }
        }

        // THESE CALCULATIONS ARE *NOT* PORTABLE; THEY ARE ONLY VALID 
        // FOR THE PURPOSES OF THE CURRENT HEALTH MONITOR OPERATION.
        public float SNRAverage
        {
            get
            {
                // Averages in linear power. For example, 30 and 40 dB become 1000 and 10000, their
                // mean is 5500, and the result is 37.4 dB rather than the 35 dB a plain average
                // gives. An empty list divides 0 by 0, so the result is NaN.
                float snrlin = 0.0f;

                // convert from log to linear scale, ADD
                foreach (SNRItem item in this)
                {
                    snrlin += (float)Math.Pow(10, (item.SNR / 10.0));
                }

                // calculate arithmetic mean in linear form
                float avglin = snrlin / this.Count;

                // convert mean back to log scale
                return (float)(10.0 * Math.Log10(avglin));
            }
        }

        public override string ToString()
        {
            // Writes one line per item from SNRItem.ToString, each ending with a newline.
            StringBuilder builder = new StringBuilder();
            foreach (SNRItem item in this)
            {
                builder.AppendLine(item.ToString());
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Holds the distinct PRN values taken from SNR items, kept in ascending order.
    /// </summary>
    public class PRNList : List<byte>
    {
        public PRNList(SNRList list)
        {
            this.AddSNRList(list);
        }

        public void AddSNRList(SNRList list)
        {
            foreach (SNRItem item in list)
            {
                // PRNs already present are skipped, so repeated calls merge lists; for example,
                // PRNs 12, 5, 12 give [5, 12]. Contains scans the list linearly, and the list is
                // re-sorted after every call.
                if (!this.Contains(item.PRN))
                {
                    this.Add(item.PRN);
                }
            }
            this.Sort();
        }
    }
}
