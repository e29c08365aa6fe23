/*
 * Reads TSIP2 frames and turns measurement packets into measurement sets, passing every other
 * packet on as a decoded event. A measurement header starts a new collection and records how many
 * messages should follow. Later measurement messages are added to that collection until it is
 * complete, then it is decoded and fired. A new header discards any unfinished collection, and
 * messages arriving before any header are ignored. Send takes a lock so that only one packet is
 * written at a time.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
    public class TSIP2Handler : GNSSHandler
    {
        Stream              m_Stream;

        TSIP2InputFramer    m_InputFramer;
        TSIP2Data           m_MeasurementData;
        int                 m_MeasurementHeaderMessageCount;

        public event EventHandler<TSIP2PacketEventArgs> TSIP2PacketAvailable;

        public TSIP2Handler(string tag, Stream stream)
            : base(tag)
        {
            m_Stream            = stream;
            m_InputFramer       = new TSIP2InputFramer(m_Stream);
            m_InputFramer.ValidFrame += InputFramer_ValidFrame;
        }

        public override void Start()
        {
            m_InputFramer.Start();
        }

        public override void Stop()
        {
            m_InputFramer.Stop();
        }

        private void ProcessMeasurement()
        {
            MeasurementSet ms = new MeasurementSet(Tag);
            ms.Decode(m_MeasurementData);
            FireMeasurementSet(ms);
        }

        private void InputFramer_ValidFrame(object obj, TSIP2FrameEventArgs frame)
        {
            if (frame.PacketID == TSIP2.GNSSMeasurement)
            {
                switch (frame.SubPacketID)
                {
                    case TSIP2.GNSSMeasurementHeader:
                        m_MeasurementData = new TSIP2Data();
                        m_MeasurementData.AddMessage(frame);
                        // The message count sits at byte 11 or byte 15 of the header, depending on
                        // the protocol flag.
                        m_MeasurementHeaderMessageCount = Defines.IsPostReceiverTimeProtocolChanges ? frame.Data[11] : frame.Data[15];
                        break;
                    case TSIP2.GNSSMeasurementMessage:
                        // Completes when AddMessage returns the count plus one, which counts the
                        // header too. A header announcing 3 completes on a return of 4.
                        if (m_MeasurementData != null && m_MeasurementData.AddMessage(frame) == m_MeasurementHeaderMessageCount + 1)
                        {
                            ProcessMeasurement();
                            m_MeasurementData = null;
                        }
                        break;
                    default:
                        break;
                }
            }
            else
            {
                TSIP2InPacket packet;
                // Packets that fail to decode, or that arrive with no subscriber, are dropped.
                if (TSIP2InPacket.Decode(frame, out packet) && TSIP2PacketAvailable != null)
                {
                    TSIP2PacketAvailable(this, new TSIP2PacketEventArgs(packet));
                }
            }
        }

        public void Send(TSIP2OutPacket packet)
        {
            lock (this)
            {
                packet.Send(m_Stream);
            }
        }
    }

    public class TSIP2PacketEventArgs : EventArgs
    {
        public TSIP2InPacket Packet { get; private set; }

        public TSIP2PacketEventArgs(TSIP2InPacket packet)
            : base()
        {
            Packet = packet;
        }
    }
}
