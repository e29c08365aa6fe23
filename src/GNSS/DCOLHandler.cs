/*
 * Turns frames from a DCOL input framer into measurement sets and satellite-data events, and
 * writes requests to the same stream. RAWDATA frames of the supported record type are kept in a
 * sorted cache and joined into a record once all of its blocks are present. Each record's payload
 * is decoded into a MeasurementSet and fired. RETSVDATA frames of supported subtypes raise
 * RETSVDATA with their subtype, PRN and payload. Start and Stop only pass through to the framer,
 * and other frame types are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    public class RETSVDATAEventArgs : EventArgs
    {
        public byte[] Data { get; private set; }
        public byte SubType { get; private set; }
        public byte PRN { get; private set; }

        public RETSVDATAEventArgs(byte subType, byte prn, byte[] data)
            : base()
        {
            Data = data;
            SubType = subType;
            PRN = prn;
        }
    }

    public class DCOLHandler : GNSSHandler
    {
        Stream              m_Stream;

        DCOLInputFramer     m_DCOLInputFramer;
        /// <summary>
        /// Always sorted by RAWDATASorter, which BinarySearch relies on. Frames leave it only when
        /// a complete record using them is consumed, so blocks of an unfinished record wait here.
        /// </summary>
        List<DCOLFrameEventArgs> RAWDATAFrameCache;

        public event EventHandler<RETSVDATAEventArgs> RETSVDATA;

        public DCOLHandler(string tag, Stream stream)
            : base(tag)
        {
            m_Stream = stream;
            RAWDATAFrameCache = new List<DCOLFrameEventArgs>();

            m_DCOLInputFramer = new DCOLInputFramer(m_Stream);
            m_DCOLInputFramer.ValidFrame += DCOLInputFramer_ValidFrame;
        }

        public override void Start()
        {
            m_DCOLInputFramer.Start();
        }

        public override void Stop()
        {
            m_DCOLInputFramer.Stop();
        }

        private class RAWDATASorter : IComparer<DCOLFrameEventArgs>
        {
            /// <summary>
            /// Orders by the length byte Data[2], then the record type Data[0], then the block
            /// number in the high nibble of Data[1]. This puts one record's blocks next to each
            /// other in block order: with equal length and type, 0x13 sorts before 0x23. The low
            /// nibble is ignored, so frames differing only there compare equal.
            /// </summary>
            public int Compare(DCOLFrameEventArgs frame1, DCOLFrameEventArgs frame2)
            {
                if (frame1.Data[2] == frame2.Data[2])
                {
                    if (frame1.Data[0] == frame2.Data[0])
                    {
                        return (frame1.Data[1] >> 4) - (frame2.Data[1] >> 4);
                    }
                    return frame1.Data[0] - frame2.Data[0];
                }
                return frame1.Data[2] - frame2.Data[2];

            }
        }

        /// <summary>
        /// Only realtime survey records are accepted; other record types never reach the cache.
        /// </summary>
        private bool Supported_RAWDATA_RECORDTYPE(DCOLFrameEventArgs frame)
        {
            bool isSupported = false;

            byte type = frame.Data[0];
            switch (type)
            {
                case DCOL.RAWDATA_RealtimeGNSSSurveyData:  //Realtime GNSS data
                    isSupported = true;
                    break;
                default:
                    break;
            }
            return isSupported;
        }

        private bool Supported_RETSVDATA_SUBTYPE(DCOLFrameEventArgs frame)
        {
            bool isSupported = false;
            byte subType = frame.Data[0];

            switch (subType)
            {
                case DCOL.RETSVDATA_GPSEPHEMERIS:
                case DCOL.RETSVDATA_IONUTC:
                case DCOL.RETSVDATA_GPSALMANACEX:
                case DCOL.RETSVDATA_GLONASSALMANAC:
                case DCOL.RETSVDATA_GLONASSEPHEMERIS:
                case DCOL.RETSVDATA_GPSALMANACHEALTH:
                case DCOL.RETSVDATA_GALILEOEPHEMERIS:
                case DCOL.RETSVDATA_GALILEOALMANAC:
                    isSupported = true;
                    break;
            }

            return isSupported;
        }

        /// <summary>
        /// Joins each frame's bytes from offset 4 onward. newSize must equal the sum of Size - 4
        /// over the frames. For example, sizes 100, 100 and 50 give 96 + 96 + 46 = 238.
        /// </summary>
        private void HandleRealtimeGNSSSurveyData(List<DCOLFrameEventArgs> frameCache, int index, int count, int newSize)
        {
            byte[] newData = new byte[newSize];
            int dataIndex = 0;

            for (int i = index; i < index + count; i++)
            {
                Buffer.BlockCopy(frameCache[i].Data, 4, newData, dataIndex, frameCache[i].Size - 4);
                dataIndex += frameCache[i].Size - 4;
            }
            MeasurementSet ms = new MeasurementSet(Tag);
            DCOLData dcolData = new DCOLData(newData);
            ms.Decode(dcolData);
            FireMeasurementSet(ms);
        }

        private void HandleRAWDATA()
        {
            List<int> dumpList = new List<int>();

            int index = 0;
            while (index < RAWDATAFrameCache.Count)
            {
                byte msgLen = RAWDATAFrameCache[index].Data[2]; //First index of the Data array is actually byte 2 of the frame
                byte recordType = RAWDATAFrameCache[index].Data[0];
                // The low nibble of Data[1] is the record's block total; the high nibble read
                // below is each frame's 1-based block number.
                int zeroIndexBlock = RAWDATAFrameCache[index].Data[1] & 0x0F;
                // A block total of 0 never makes a record, so the frame is passed over.
                bool gotBlocks = zeroIndexBlock > 0;
                int byteSize = 0;

                // The record is accepted only if the next N frames all share its length and type
                // and carry block numbers 1..N in order.
                for (int i = index; i < index + zeroIndexBlock; i++)
                {
                    // Running past the end of the cache means blocks are still missing, so the
                    // record waits for later frames.
                    if (i >= RAWDATAFrameCache.Count)
                    {
                        gotBlocks = false;
                        break;
                    }

                    byte nMsgLen = RAWDATAFrameCache[i].Data[2]; //First index of the Data array is actually byte 2 of the frame
                    byte nRecordType = RAWDATAFrameCache[i].Data[0];
                    int nZeroIndexBlock = RAWDATAFrameCache[i].Data[1] >> 4;

                    if (nMsgLen != msgLen || nRecordType != recordType || nZeroIndexBlock != (i - index) + 1)
                    {
                        gotBlocks = false;
                        break;
                    }
                    byteSize += RAWDATAFrameCache[i].Size - 4;
                }

                if (gotBlocks)
                {
                    switch (recordType)
                    {
                        case DCOL.RAWDATA_RealtimeGNSSSurveyData:  //Realtime GNSS data
                            HandleRealtimeGNSSSurveyData(RAWDATAFrameCache, index, zeroIndexBlock, byteSize);
                            break;
                    }
                    //Remove blocks from cache
                    for (int i = index; i < index + zeroIndexBlock; i++)
                    {
                        // Inserting at the front keeps dumpList descending. Removing the highest
                        // index first leaves the lower indices still valid.
                        dumpList.Insert(0, i);
                    }

                    //Skip rest of block
                    index += zeroIndexBlock;
                }
                else
                    index++;    //Keep moving forward and looking for all the pieces
            }

            //Clean out used frames
            foreach (int i in dumpList)
            {
                RAWDATAFrameCache.RemoveAt(i);
            }
        }

        private void HandleRETSVDATA(DCOLFrameEventArgs frame)
        {
            // Drops the subtype and PRN bytes, so a frame of Size 30 gives a 28-byte payload.
            byte[] data = new byte[frame.Size - 2];
            Buffer.BlockCopy(frame.Data, 2, data, 0, frame.Size - 2);

            // With no subscriber the reply is discarded. Subscribers run inside this framer
            // callback.
            if (RETSVDATA != null)
            {
                RETSVDATA(this, new RETSVDATAEventArgs(frame.Data[0], frame.Data[1], data));
            }
        }

        private void DCOLInputFramer_ValidFrame(object sender, DCOLFrameEventArgs frame)
        {
            switch (frame.Type)
            {
                case DCOL.RAWDATA:
                    if (Supported_RAWDATA_RECORDTYPE(frame))
                    {
                        // A frame that compares equal to one already cached replaces it, so a
                        // repeated block is not stored twice and a stale one is not joined to a
                        // newer record.
                        int index = RAWDATAFrameCache.BinarySearch(frame, new RAWDATASorter());
                        if (index < 0)
                        {
                            index = ~index;
                            RAWDATAFrameCache.Insert(index, frame);
                        }
                        else
                        {
                            RAWDATAFrameCache[index] = frame;
                        }
                        // The whole cache is rescanned after every insertion, so a record
                        // completes as soon as its last block arrives in any order.
                        HandleRAWDATA();
                    }
                    break;
                case DCOL.RETSVDATA:
                    if (Supported_RETSVDATA_SUBTYPE(frame))
                    {
                        HandleRETSVDATA(frame);
                    }
                    break;

                default:
                    break;
            }
        }
        
        /// <summary>
        /// Sends a satellite-data request. Any reply comes back later through the framer as a
        /// RETSVDATA event, not as a result of this call.
        /// </summary>
        public void GETSVDATA(byte subType, byte prn, byte flags)
        {
            DCOLOutputFramer dof = new DCOLOutputFramer();
            dof.AppendByte(subType);
            dof.AppendByte(prn);
            dof.AppendByte(flags);
            dof.PrepareForTransmission(0, DCOL.GETSVDATA);
            dof.Write(m_Stream);
        }

        private void GETRAW(byte typeRawData, byte flags, byte multiSysFlags)
        {
            DCOLOutputFramer dof = new DCOLOutputFramer();
            dof.AppendByte(typeRawData);
            dof.AppendByte(flags);
            dof.AppendByte(multiSysFlags);
            dof.PrepareForTransmission(0, DCOL.GETRAW);
            dof.Write(m_Stream);
        }
    }
}
