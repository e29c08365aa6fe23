/*
 * Turns a serial byte stream framed with 0x80 escape bytes into checked packets, and wraps
 * received data for field parsing under one of two protocols. STIMDecoder keeps its framing state
 * between DecodeBytes calls, so a frame split across reads is still put together. Each finished
 * frame is checked for length and checksum before it is returned as its own array. DCOLData wraps
 * a single byte array, while TSIP2Data queues frames and moves Data through them with Reset and
 * NextMessage.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;
using System.Linq;

namespace Brimeto.LORVAREL
{
    namespace GNSS
    {
        #region MiniMe Calibration Item Enumeration

        public enum CalItem : byte
        {
            eMode = 0x4,
            eScaleOffset = 0x5,
            eOutputPower = 0x6,
            ePointerPower = 0x7,
            ePointerWidth = 0x8,
            ePointerPattern = 0x9,
            eSensitivity = 0xA,
            eTemperatureCompensation = 0xB,
            eStrengthCompensation = 0xC,
            eSerial = 0xD
        }

        #endregion


        #region STIM Calibration Mode Flags

        /// <summary>
        /// The values sit on separate bits, so a combination such as 1 | 8 = 9 still shows each
        /// setting on its own.
        /// </summary>
        public enum CalMode : byte
        {
            eProductionMode = 0,                // 0x00
            eScaleOffsetCorrectionDisabled = 1, // 0x01
            eStrengthCompensationDisabled = 2,  // 0x02
            eSensitivityCompensationDisabled = 4, // 0x04
            e100Hz = 8                          // 0x08
        }
        #endregion

        #region Firmware Item Enumeration

        public enum FwItem : byte
        {
            eStart = 0,
            eData = 1,
            eEnd = 2
        }

        #endregion

        #region STIM Packet Decode

        public class STIMDecoder
        {


            #region Member Variables

            /// <summary>
            /// Once m_RxCounter reaches this, DecodeBytes throws away the partial frame.
            /// </summary>
            private const int m_BufferSize = 8198;
            private byte[] m_RxBuffer;
            private int m_RxCounter;
            /// <summary>
            /// Counts every 0x80 seen in the current frame: the opening one, the one before the
            /// closing 0x01, and both bytes of each doubled 0x80.
            /// </summary>
            private int m_DLECount;
            /// <summary>
            /// Running sum of the stored bytes, in which a stored 0x80 is added twice.
            /// </summary>
            private int m_Checksum;
            private bool m_RxDLE;                   // flag to notify last byte is a DLE
            private bool m_InPacket;                // currently decoding a packet

            #endregion



            #region Constructor and Member Functions

            public STIMDecoder()
            {
                m_RxBuffer = new byte[m_BufferSize];
                m_RxCounter = 0;
                m_DLECount = 0;
                m_RxDLE = false;
                m_Checksum = 0;
                m_InPacket = false;
            }



            /// <summary>
            /// Called only once a 0x80 then 0x01 pair closes a frame with an even 0x80 count, so
            /// the buffer holds the frame body without its framing bytes.
            /// </summary>
            private bool ValidateData()
            {
                // check for minimal length
                if (m_RxCounter < 6)
                    return false;

                // check length
                int len = SixBitField(m_RxBuffer[2], m_RxBuffer[3]);

                // Subtracting 2 removes the two framing 0x80s, leaving one count per doubled pair.
                // Example: with no escapes and the length bytes 0x0A, 0x00, len is 5, so 11 stored
                // bytes are needed: the leading 0x01, one byte, two length bytes, five data bytes
                // and two checksum bytes.
                if (len + 6 != m_RxCounter + ((m_DLECount - 2) / 2))
                    return false;

                // check checksum
                m_Checksum -= m_RxBuffer[m_RxCounter - 1];
                m_Checksum -= m_RxBuffer[m_RxCounter - 2];
                m_Checksum %= 4096;

                // The checksum is decoded the same way as the length field. For example, 0x02
                // then 0x02 give 1 | 64 = 65.
                int cs = SixBitField(m_RxBuffer[m_RxCounter - 2], m_RxBuffer[m_RxCounter - 1]);
                if (m_Checksum != cs)
                    return false;

                return true;
            }



            /// <summary>
            /// Joins two six-bit fields, given in the order they were received, into one value.
            /// Here the first carries the low bits.
            /// </summary>
            protected virtual int SixBitField(byte first, byte second)
            {
                // The lowest bit of first is dropped. For example, 0x0A then 0x00 give 5.
                return second << 5 | first >> 1;
            }



            // A Receieved bytes are decoded here into packets
            public bool DecodeBytes(byte[] data, int offset, int count, out List<byte[]> packets)
            {

                // Only the list is new on each call. The buffer, counters and flags carry over,
                // and the result is true only if at least one frame was completed during this
                // call.
                packets = new List<byte[]>();
                
                for (int i = 0; i < count; i++)
                {
                    byte b = data[i + offset];                 // get next byte from buffer

                    if (b == 0x80)                    // Data Link Escape 
                    {
                        m_DLECount++;

                        // The opening 0x80 is not stored. The 0x01 after it has m_RxDLE still
                        // false, so that byte is stored as data.
                        if (m_InPacket == false)        // DLE should be part of STX
                        {
                            m_InPacket = true;
                            m_Checksum = 0;
                        }
                        else if (m_RxDLE == true)  // was this DLE the second one?
                        {
                            // A doubled 0x80 stores a single 0x80 byte.
                            m_RxBuffer[m_RxCounter++] = b;
                            m_Checksum += b;
                            m_Checksum += b;
                            m_RxDLE = false;
                        }
						else
						{
							// A single 0x80 followed by any byte other than 0x80 or 0x01 is not
							// stored, but it still counts in m_DLECount. This makes the count odd,
							// so the frame is dropped when it closes.
							m_RxDLE = true;           // this may be a E of the next ETX
						}
                    }
                    else if (b == 0x01)              // STX
                    {
                        if (m_InPacket == true)
                        {
                            if (m_RxDLE == true)
                            {
                                // With an odd count the frame is dropped. The state below is still
                                // cleared, so the next 0x80 starts a new frame.
                                if (m_DLECount % 2 == 0)
                                {
                                    if (ValidateData())
                                    {
                                        // Copies just the filled part, so later reuse of
                                        // m_RxBuffer leaves returned packets unchanged.
                                        packets.Add(m_RxBuffer.ToList().GetRange(0, m_RxCounter).ToArray());
                                    }
                                }

                                m_RxCounter = 0;
                                m_DLECount = 0;
                                m_Checksum = 0;
                                m_InPacket = false;
                            }
                            else
                            {
                                // A 0x01 that does not follow a 0x80 is ordinary data. Outside a
                                // frame it is ignored.
                                m_RxBuffer[m_RxCounter++] = b;
                                m_Checksum += b;
                            }

                            m_RxDLE = false;
                        }
                    }
                    else
                    {
                        if (m_InPacket == true)        // if we are in a packet keep storing bytes
                        {
                            m_RxBuffer[m_RxCounter++] = b;
                            m_Checksum += b;
                        }

                        m_RxDLE = false;
                    }

                    // m_InPacket stays true here, so the bytes that follow are stored as the start
                    // of a frame.
                    if (m_RxCounter >= m_BufferSize)
                    {
                        // discard buffer content
                        m_RxCounter = 0;
                        m_DLECount = 0;
                        m_RxDLE = false;
                        m_Checksum = 0;
                    }
                }

                return (packets.Count > 0);
            }

            #endregion


        }

        #endregion


        #region MultiProtocol Data Wrangler

        public abstract class MultiProtocolData : FieldWrangler
        {
            public enum ProtocolType
            {
                DCOL,
                TSIP2
            };

            public ProtocolType Protocol { get; private set; }

            public MultiProtocolData(MultiProtocolData.ProtocolType pt)
            {
                this.Protocol = pt;
            }
        }


        public class DCOLData : MultiProtocolData
        {
            public DCOLData(byte[] data)
                : base(ProtocolType.DCOL)
            {
                // True on little-endian hosts.
                this.Endianize = BitConverter.IsLittleEndian;
                this.Data = data;
            }
        }


        public class TSIP2Data : MultiProtocolData
        {
            private List<TSIP2FrameEventArgs> m_Messages;

            /// <summary>
            /// Index into m_Messages of the frame whose data is now in Data.
            /// </summary>
            private int m_CurrentMessage;

            /// <summary>
            /// Goes back to the first queued frame. With none queued, Data is left as it is.
            /// </summary>
            public void Reset()
            {
                m_CurrentMessage = 0;

                if (m_Messages.Count > m_CurrentMessage)
                    Data = m_Messages[m_CurrentMessage].Data;

                base.Reset();
            }


            /// <summary>
            /// Past the last frame, Data keeps the old frame and false is returned. The index still
            /// grows on each call, and base.Reset runs either way.
            /// </summary>
            public bool NextMessage()
            {
                bool retVal = false;
                m_CurrentMessage++;
                if (m_Messages.Count > m_CurrentMessage)
                {
                    Data = m_Messages[m_CurrentMessage].Data;
                    retVal = true;
                }

                base.Reset();

                return retVal;
            }

            /// <summary>
            /// Only queues the frame. Data does not show it until Reset or NextMessage reaches it,
            /// so after the first add, Reset is needed.
            /// </summary>
            public int AddMessage(TSIP2FrameEventArgs frame)
            {
                m_Messages.Add(frame);
                return m_Messages.Count;
            }

            public TSIP2Data()
                : base(ProtocolType.TSIP2)
            {
                Endianize = BitConverter.IsLittleEndian;
                // The list must exist before Reset, which reads its Count.
                m_Messages = new List<TSIP2FrameEventArgs>();
                Reset();
            }
        }

        #endregion

    }
}
