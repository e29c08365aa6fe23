/*
 * Splits a DCOL byte stream into packets that run from an STX byte to an ETX byte. Bytes
 * accumulate across calls in one fixed buffer, and every STX position is recorded as a possible
 * start. Each ETX checks those starts; the first one with a valid length and checksum yields a
 * packet and resets the buffer.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.LORVAREL.GNSS
{
    public class DCOLDecoder
    {
        const int m_BufferSize = 5220;
        byte[] m_RxBuffer;
        List<int> m_STXIndices;
        int m_RxCounter;

        public DCOLDecoder()
        {
            m_RxBuffer = new byte[m_BufferSize];
            m_STXIndices = new List<int>();
            m_RxCounter = 0;
        }


        /// <summary>
        /// Sums the bytes modulo 256. For example, 0x05, 0x40, 0x02, 0xFF and 0x10 total 342,
        /// giving 86 (0x56).
        /// </summary>
        private byte CalculateChecksum(int offset, int length)
        {
            uint sum = 0;
            for (int i = offset; i < length + offset; i++)
            {
                sum += m_RxBuffer[i];
            }
            sum %= 256;
            return (byte)sum;
        }

        /// <summary>
        /// Treats the bytes from start to the latest ETX as a candidate. Byte start+3 must equal
        /// the data length, and the byte before the ETX must equal the checksum of the three bytes
        /// after STX plus the data.
        /// </summary>
        private bool ValidateData(int start)
        {
            //Check minimum size
            int size = m_RxCounter - start;
            if (size < DCOL.HeaderAndFooterLength)
                return false;

            int dataLen = size - DCOL.HeaderAndFooterLength;
            if (m_RxBuffer[start + 3] != dataLen)
                return false;

            if (m_RxBuffer[m_RxCounter - 2] != CalculateChecksum(start + 1, dataLen + 3))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries starts from earliest to latest, so an STX byte inside data does not cut short a
        /// packet that began earlier. Bytes before the accepted start are lost in the reset.
        /// </summary>
        public void TryMakePacket(List<byte[]> packets)
        {
            foreach (int i in m_STXIndices)
            {
                if (ValidateData(i))
                {
                    //Extract packet
                    byte[] temp = new byte[m_RxCounter - i];
                    Buffer.BlockCopy(m_RxBuffer, i, temp, 0, m_RxCounter - i);
                    packets.Add(temp);
                    m_RxCounter = 0;
                    m_STXIndices.Clear();
                    return;
                }
            }
        }

        public bool DecodeBytes(byte[] data, int offset, int count, out List<byte[]> packets)
        {
            packets = new List<byte[]>();

            for (int i = 0; i < count; i++)
            {
                byte b = data[i + offset];
                switch (b)
                {

                    case DCOL.DCOL_STX:
                        m_STXIndices.Add(m_RxCounter);
                        m_RxBuffer[m_RxCounter++] = b;
                        break;
                    case DCOL.DCOL_ETX:
                        m_RxBuffer[m_RxCounter++] = b;
                        TryMakePacket(packets);
                        break;

                    default:
                        m_RxBuffer[m_RxCounter++] = b;
                        break;
                }
                //Saveguard for serial garbage data and/or startup
                if (m_RxCounter >= m_BufferSize)
                {
                    // A full buffer with no valid packet drops everything collected so far,
                    // including any partial packet.
                    m_RxCounter = 0;
                    m_STXIndices.Clear();
                }
            }

            // True only if a packet completed during this call. Partial data stays buffered for
            // the next call.
            return packets.Count > 0;
        }
    }
}
