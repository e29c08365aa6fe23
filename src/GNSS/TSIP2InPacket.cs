/*
 * Turns a received frame into a typed report object. Decode picks a subclass from the packet ID
 * and, for some packets, from the sub-packet ID. The base constructor gives the frame payload to
 * the inherited reader, and each subclass constructor then pulls its fields with sequential Get
 * calls in wire order, so moving one read shifts every later field.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.LORVAREL.GNSS
{
  public class TSIP2InPacket : FieldWrangler
  {
    public byte m_PacketID;
    public byte m_SubPacketID;

    public TSIP2InPacket(TSIP2FrameEventArgs frame)
    {
      // Set from the host byte order before any Get call reads the payload.
      Endianize = BitConverter.IsLittleEndian;
      m_PacketID = frame.PacketID;
      m_SubPacketID = frame.SubPacketID;
      Data = frame.Data;
    }

    /// <summary>
    /// Returns true only when a report object was built. The firmware-info and operating-parameter
    /// reports need sub-ID 0xFF, and the synch report needs 0x01. The tracking packet uses 0x00 for
    /// its header and 0x01 for its per-band list, while the machine-ID and barometer reports accept
    /// any sub-ID. For example, a tracking packet with sub-ID 0x02 leaves packet null and returns
    /// false.
    /// </summary>
    public static bool Decode(TSIP2FrameEventArgs frame, out TSIP2InPacket packet)
    {
      packet = null;
      switch (frame.PacketID)
      {
        case TSIP2.ReceiverFWInfoReport:
          if (frame.SubPacketID == 0xFF)
          {
            packet = new ReceiverFWInfoReport(frame);
          }
          else
            return false;
          break;
        case TSIP2.MachineIdStatusReport:
          packet = new MachineIdStatusReport(frame);
          break;
        case TSIP2.AdvSVTrackingInfo:
          if (frame.SubPacketID == 0x00)
          {
            packet = new AdvSVTrackingHeaderReport(frame);
          }
          else if (frame.SubPacketID == 0x01)
          {
            packet = new AdvSVTrackingBandReport(frame);
          }
          else
            return false;
          break;
        case TSIP2.BarometerReport:
          packet = new BarometerReport(frame);
          break;
        case TSIP2.SynchMeasurementParametersReport:
          if (frame.SubPacketID == 0x01)
          {
            packet = new SynchMeasurementParametersReport(frame);
          }
          else
            return false;
          break;
        case TSIP2.OperatingParametersReport:
          if (frame.SubPacketID == 0xFF)
          {
            packet = new OperatingParametersReport(frame);
          }
          else
            return false;
          break;
        default:
          return false;
      }
      return true;
    }
  }

  public class ReceiverFWInfoReport 
    : TSIP2InPacket
  {
    public byte STIMVersionMajor;
    public byte STIMVersionMinor;

    public ReceiverFWInfoReport(TSIP2FrameEventArgs frame)
      : base(frame)
    {
      // The five reserved bytes are read and thrown away so that the version bytes come from the
      // right offset.
      byte[] reserved = new byte[5];
      GetBlock(reserved,5);
      STIMVersionMajor = GetByte();
      STIMVersionMinor = GetByte();
    }
  }

  public class MachineIdStatusReport
    : TSIP2InPacket
  {
    public byte MachineID { get; private set; }
    public byte Status1 { get; private set; }
    public byte Status2 { get; private set; }

    public Boolean SecondaryAntenna
    {
      // True when bit 0x20 of the first status byte is set.
      get { return (Status1 & 0x20) > 0; }
    }

    public MachineIdStatusReport(TSIP2FrameEventArgs frame)
      : base(frame)
    {
      MachineID = GetByte();
      Status1 = GetByte();
      Status2 = GetByte();
    }
  }

  public class AdvSVTrackingHeaderReport 
    : TSIP2InPacket
  {
    public byte NumberOfChannels { get; private set; }
    public float ReceiverTime { get; private set; }
    public byte NumberOfBands { get; private set; }
    public AdvSVTrackingHeaderReport(TSIP2FrameEventArgs frame)
      : base(frame)
    {
      NumberOfChannels = GetByte();
      ReceiverTime = GetFloat();
      NumberOfBands = GetByte();
      byte[] Reserved = new byte[2];
      GetBlock(Reserved, 2);
    }
  }

  public class AdvSVTrackingBandReport 
    : TSIP2InPacket
  {
    public enum TrackingBand { LG1, LG2, L5 };

    /// <summary>
    /// Bits of SVBandInfo.TrackingFlag.
    /// </summary>
    public class BandTrackingFlag
    {
      public const byte Tracking = 0x01;
    }

    public class SVBandInfo
    {
      public byte Channel { get; set; }
      public byte SVPRN { get; set; }
      public byte TrackingFlag { get; set; }
      public float SignalLevel { get; set; }
      public Int16 SVID { get; set; }
    }

    public byte NumberSequence { get; private set; }
    public byte NumberSVs { get; private set; }
    public float ReceiverTime { get; private set; }
    public GNSS.System System { get; private set; }
    public TrackingBand Band { get; private set; }
    public byte AcquiredCount { get; private set; }
    public List<SVBandInfo> BandInfoList;
    public AdvSVTrackingBandReport(TSIP2FrameEventArgs frame)
      : base(frame)
    {
      NumberSequence = GetByte();
      NumberSVs = GetByte();
      ReceiverTime = GetFloat();

      Byte gnss = GetByte(); 
      Byte signal = GetByte(); 
      Byte reserved = GetByte();

      // GNSS codes 1–4 map to GPS, Galileo, GLONASS and SBAS. Any other code leaves System at its
      // default enum value.
      switch (gnss)
      {
        case 1:
          System = GNSS.System.GPS;
          break;
        case 2:
          System = GNSS.System.Galileo;
          break;
        case 3:
          System = GNSS.System.GLONASS;
          break;
        case 4:
          System = GNSS.System.SBAS;
          break;
      }

      // Signal codes 1, 2 and 4 select a band. Any other code, including 3, leaves Band at LG1,
      // the enum's zero value.
      switch (signal)
      {
        case 1:
          this.Band = TrackingBand.LG1;
          break;
        case 2:
          this.Band = TrackingBand.LG2;
          break;
        case 4:
          this.Band = TrackingBand.L5;
          break;
      }

      BandInfoList = new List<SVBandInfo>();
      // Each satellite entry is six bytes: channel, PRN, a 16-bit level, tracking flags and a
      // reserved byte. All six are read even for an entry that gets skipped, so the next entry
      // stays aligned.
      for (int i = 0; i < NumberSVs; i++)
      {
        SVBandInfo bi = new SVBandInfo();
        bi.Channel = GetByte();
        bi.SVPRN = GetByte();
        // The level arrives in tenths, so a raw 453 becomes 45.3.
        bi.SignalLevel = GetShort() / 10f;
        bi.TrackingFlag = GetByte();
        reserved = GetByte();
        // Only the first entry for each PRN is kept. AcquiredCount counts kept entries whose
        // Tracking bit is set, so a PRN listed twice adds at most one.
        if (this.BandInfoList.Find(p => p.SVPRN == bi.SVPRN) == null)
        {
          this.BandInfoList.Add(bi);
          if ((bi.TrackingFlag & BandTrackingFlag.Tracking) > 0)
            this.AcquiredCount++;
        }
      }
    }
  }

  public class BarometerReport
    : TSIP2InPacket
  {
    public Double ReceiverTime { get; private set; }
    public float BaroPressure { get; private set; }
    public float CalAltitude { get; private set; }
    public float CalRate { get; private set; }
    public float CalVariance { get; private set; }
    public byte AltimeterCalibrated { get; private set; }
    public BarometerReport(TSIP2FrameEventArgs frame)
      : base(frame)
    {
      // This setting chooses the width of the time field, either an unsigned integer or a double,
      // and the offset of every later field moves with it. Both forms are stored as a double.
      ReceiverTime = Defines.IsPostReceiverTimeProtocolChanges ? GetUint() : GetDouble();
      BaroPressure = GetFloat();
      CalAltitude = GetFloat();
      CalRate = GetFloat();
      CalVariance = GetFloat();
      AltimeterCalibrated = GetByte();      
   }
  }

  public class OperatingParametersReport 
    : TSIP2InPacket
  {
    public OperatingParametersCommand.DynamicsCode Dynamics{ get; private set; }
    public float ElevationMask { get; private set; }
    public float SNRMask { get; private set; }
    public float PDOPMask { get; private set; }
    public float PDOPSwitch { get; private set; }

    public OperatingParametersReport(TSIP2FrameEventArgs frame)
      : base(frame)
    {
      Dynamics = (OperatingParametersCommand.DynamicsCode)GetByte();
      ElevationMask = GetFloat();
      // The mask arrives in radians and is stored in degrees, so 0.1745 becomes about 10.
      // OperatingParametersCommand does the opposite conversion when sending.
      ElevationMask = (float)(ElevationMask * 180.0 / Math.PI);
      SNRMask = GetFloat();
      PDOPMask = GetFloat();
      PDOPSwitch = GetFloat();
    }
  }

  public class SynchMeasurementParametersReport
    : TSIP2InPacket
  {
    public SynchMeasurementParametersCommand.Enable Enable { get; private set;}
    public byte Interval { get; private set; }
    public SynchMeasurementParametersReport(TSIP2FrameEventArgs frame)
      : base(frame)
    {
      // A byte outside the four named values is still stored, as an unnamed enum value.
      Enable = (SynchMeasurementParametersCommand.Enable)GetByte();
      Interval = GetByte();
    }
  }
}
