using System;

namespace Brimeto.LORVAREL.GNSS
{
    /// <summary>
    /// Packet codes, sizes and flag masks of this framing.
    /// </summary>
    public class DCOL
    {
        public const Int32 MaximumDataLength = 255;

        public const Int32 HeaderLength = 4;
        public const Int32 FooterLength = 2;
        /// <summary>
        /// HeaderLength plus FooterLength: 4 + 2 = 6.
        /// </summary>
        public const Int32 HeaderAndFooterLength = 6;
        /// <summary>
        /// MaximumDataLength plus header and footer: 255 + 6 = 261.
        /// </summary>
        public const Int32 MaximumFrameLength = 261;

        public const Byte DCOL_STX = 0x02;
        public const Byte DCOL_ETX = 0x03;
        /// <summary>
        /// Reply byte for a refused command; it has no header or footer.
        /// </summary>
        public const Byte DCOL_NAK = 0x15;

        public const Byte GETSVDATA = 0x54;
        public const Byte GETSVDATA_GPSALMANACEX = 0x07;
        public const Byte GETSVDATA_GLONASSALMANAC = 0x08;
        public const Byte GETSVDATA_GALILEOALMANAC = 0x0C;
        public const Byte GETSVDATA_IONUTC = 0x03;
        public const Byte GETSVDATA_GPSALMANACHEALTH = 0x0A;
        public const Byte GETSVDATA_GPSEPHEMERIS = 0x01;
        public const Byte GETSVDATA_GLONASSEPHEMERIS = 0x09;
        public const Byte GETSVDATA_GALILEOEPHEMERIS = 0x0B;

        /// <summary>
        /// Each RETSVDATA sub-type equals its GETSVDATA request sub-type, so a reply matches its
        /// request.
        /// </summary>
        public const Byte RETSVDATA = 0x55;
        public const Byte RETSVDATA_GPSALMANACEX = 0x07;
        public const Byte RETSVDATA_GLONASSALMANAC = 0x08;
        public const Byte RETSVDATA_GALILEOALMANAC = 0x0C;
        public const Byte RETSVDATA_IONUTC = 0x03;
        public const Byte RETSVDATA_GPSALMANACHEALTH = 0x0A;
        public const Byte RETSVDATA_GPSEPHEMERIS = 0x01;
        public const Byte RETSVDATA_GLONASSEPHEMERIS = 0x09;
        public const Byte RETSVDATA_GALILEOEPHEMERIS = 0x0B;

        public const Byte GETRAW = 0x56;
        public const Byte GETRAW_TYPEDATA_RealTimeSurveyDataRecord = 0x00;

        public const Byte RAWDATA = 0x57;
        public const Byte RAWDATA_RealtimeGNSSSurveyData = 0x06;

        /// <summary>
        /// Contents of the Flag field: another flag field follows this one.
        /// </summary>
        public const Byte AnotherFlagsFollows = 0x80;
        /// <summary>
        /// Contents of the SV Flags field: Pseudo-IODE Present.
        /// </summary>
        public const Byte SVFlagsPseudoIODEPresent = 0x40;
        /// <summary>
        /// Contents of the Measurement Flags field: Doppler Present.
        /// </summary>
        public const Byte MeasurementFlagsDopplerPresent = 0x04;
        /// <summary>
        /// Contents of the Measurement Flag field 2: Range Diff Overflow Present.
        /// </summary>
        public const Byte MeasurementFlags2RangeDiffOverflowPresent = 0x01;
        /// <summary>
        /// Contents of the Measurement Flag field 2: Pseudorange Overflow Indication.
        /// </summary>
        public const Byte MeasurementFlags2PseudorangeOverflow = 0x02;
        /// <summary>
        /// Contents of the Epoch Flags field: Time Offset Present.
        /// </summary>
        public const Byte EpochFlagsTimeOffsetPresent = 0x02;
        /// <summary>
        /// Contents of the Epoch Flags field: RAIM Info Present.
        /// </summary>
        public const Byte EpochFlagsRAIMInfoPresent = 0x10;

        
    }
}
