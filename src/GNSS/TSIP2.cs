using System;

namespace Brimeto.LORVAREL.GNSS
{
    /// <summary>
    /// Packet ids, sub-ids and flag masks used by this framing.
    /// </summary>
    public class TSIP2
    {
        public const Int32 MaxDataSize = 4096;
        /// <summary>
        /// Same start and end bytes the framers write into the header and footer.
        /// </summary>
        public const Byte STX = 0x80;
        public const Byte ETX = 0x01;
        public const Int32 HeaderLength = 4;
        public const Int32 FooterLength = 2;

        public const Byte GNSSMeasurement = 0x6F;
        public const Byte GNSSMeasurementHeader = 0x20;
        public const Byte GNSSMeasurementMessage = 0x21;
        public const Byte GNSSMeasurementTimeOffset = 0x22;
        public const Byte ReceiverFWInfoReport = 0x45;
        public const Byte MachineIdStatusReport = 0x4B;
        public const Byte AdvSVTrackingInfo = 0x95;

        public const Byte BarometerReport = 0x9C;
        public const Byte OperatingParametersReport = 0x4C;
        public const Byte SynchMeasurementParametersReport = 0x6E;

        /// <summary>
        /// Contents of the Flag field in a block: another flag field follows this one.
        /// </summary>
        public const Byte AnotherFlagsFollows = 0x80;
        /// <summary>
        /// Contents of the Flag field in a block: cycle slip has occurred since last observation period.
        /// </summary>
        public const Byte BlockCycleSlip = 0x08;
        /// <summary>
        /// Contents of the Flag2 field: geometry-free and ionosphere-removed residual information is 
        /// available for the measured signal.
        /// </summary>
        public const Byte MeasurementGeomIonoResFollows = 0x01;
    }

}
