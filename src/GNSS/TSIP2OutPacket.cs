/*
 * Defines the outgoing commands. Each subclass passes its packet and sub-packet IDs to the base,
 * which creates a new output framer for that packet. The subclass constructor then appends its
 * payload fields in wire order. Send later has the framer build the header and footer over that
 * payload and write the whole frame to the stream.
 */
using System;
using System.IO;

namespace Brimeto.LORVAREL.GNSS
{
  public class TSIP2OutPacket
  {
    private byte m_PacketID;
    private byte m_SubPacketID;
    protected TSIP2OutputFramer m_TSIP2Framer;

    public TSIP2OutPacket(byte ID, byte subID)
    {
      m_TSIP2Framer = new TSIP2OutputFramer();
      m_PacketID = ID;
      m_SubPacketID = subID;
    }

    public virtual void Send(Stream s)
    {
      m_TSIP2Framer.PrepareForTransmission(m_PacketID, m_SubPacketID);
      m_TSIP2Framer.Write(s);
    }
  }

  public class SynchMeasurementParametersCommand
    : TSIP2OutPacket
  {
    public enum Enable { Disable, EnableFiltered, EnableWBFiltered, EnableRaw};

    public SynchMeasurementParametersCommand(Enable e, byte interval)
      : base(0x6E, 0x01)
    {
      // The payload is the enable code followed by the interval, the same two bytes that
      // SynchMeasurementParametersReport reads back.
      m_TSIP2Framer.AppendByte((byte)e);
      m_TSIP2Framer.AppendByte(interval);
    }
  }

  public class ClearBatteryBackedMemoryCommand 
    : TSIP2OutPacket
  {
    public ClearBatteryBackedMemoryCommand()
      : base(0x1E, 0xFF)
    {
      m_TSIP2Framer.AppendByte(0x4B);
    }
  }

  public class DebugCommand : TSIP2OutPacket
  {
    /// <summary>
    /// The codes start at 1 and follow the same order as the system codes that
    /// AdvSVTrackingBandReport decodes: GPS, Galileo, GLONASS, SBAS.
    /// </summary>
    public enum GNSSForceTrackSystem { eGPS = 1, eGalileo, eGlonass, eSBAS };

    public DebugCommand(byte command, byte[] data)
      : base(0x3F, 0xFF)
    {
      m_TSIP2Framer.AppendByte(command);
      // The payload is the command byte followed directly by the caller's bytes, with no length
      // field of its own.
      m_TSIP2Framer.AppendBlock(data);
    }
  }

  public class HealthRequest : TSIP2OutPacket
  {
    public HealthRequest()
      : base(0x26, 0xFF)
    {
    }
  }

  public class ReceiverFWInfoRequest : TSIP2OutPacket
  {
    public ReceiverFWInfoRequest()
      : base(0x1F, 0xFF)
    {
      m_TSIP2Framer.AppendByte(0);
      m_TSIP2Framer.AppendByte(0);
    }
  }

  public class AdvSVTrackingStatusRequest : TSIP2OutPacket
  {
    public AdvSVTrackingStatusRequest()
      : base(0x94, 0x00)
    {
      // The payload is five zero bytes: three zero fields and two reserved bytes.
      m_TSIP2Framer.AppendByte(0);
      m_TSIP2Framer.AppendByte(0);
      m_TSIP2Framer.AppendByte(0);
      byte[] reserved = new byte[2];
      m_TSIP2Framer.AppendBlock(reserved);
    }
  }

  public class OperatingParametersCommand : TSIP2OutPacket
  {
    public enum DynamicsCode { Unchanged, Land, Sea, Air, Static };

    public OperatingParametersCommand(DynamicsCode dc, int elevationMask, int signalLevelMask, int pdopMask, int pdopSwitch)
     : base(0x2C, 0xFF)
    {
      m_TSIP2Framer.AppendByte((byte)dc);
      // The elevation mask is taken in degrees and sent in radians, so 10 becomes about 0.1745.
      // The other three values are sent as floats with no scaling.
      m_TSIP2Framer.AppendFloat((float)(elevationMask * (Math.PI / 180.0)));
      m_TSIP2Framer.AppendFloat(signalLevelMask);
      m_TSIP2Framer.AppendFloat(pdopMask);
      m_TSIP2Framer.AppendFloat(pdopSwitch);
    }
  }

  public class SVTrackingConfiguration : TSIP2OutPacket
  {
    public SVTrackingConfiguration()
      : base(0x94, 0x03)
    {

      m_TSIP2Framer.AppendByte(2);
      m_TSIP2Framer.AppendByte(1);
      m_TSIP2Framer.AppendByte(7);
      m_TSIP2Framer.AppendByte(3);
      m_TSIP2Framer.AppendByte(3);

    }
  }

  public class FeatureConfigCommand : TSIP2OutPacket
  {
    public enum FlagSetting { Disabled, Enabled, NoChange };

    public FeatureConfigCommand(FlagSetting easyGPS, FlagSetting Barometer, FlagSetting HighSensitivity, FlagSetting KalmanFilter)
     : base(0x2C, 0x02)
    {
      // This command shares packet ID 0x2C with OperatingParametersCommand but uses sub-ID 0x02.
      // The four flag bytes are followed by four zero bytes.
      m_TSIP2Framer.AppendByte((byte)easyGPS);
      m_TSIP2Framer.AppendByte((byte)Barometer);
      m_TSIP2Framer.AppendByte((byte)HighSensitivity);
      m_TSIP2Framer.AppendByte((byte)KalmanFilter);
      m_TSIP2Framer.AppendBlock(new byte[4]);
    }
  }
}
