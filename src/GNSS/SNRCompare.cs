namespace Brimeto.LORVAREL.GNSS
{
    /// <summary>
    /// The SNR of one satellite's compared signals on the reference and the test receiver, with
    /// the variances allowed for each band.
    /// </summary>
    public class SNRCompare
    {
        #region properties
        public GNSS.System System { get; private set; }
        public byte SVID { get; private set; }
        public int Elevation { get; set; }
        public float PlusL1SNRVariance { get; set; }
        public float MinusL1SNRVariance { get; set; }
        public float PlusL2SNRVariance { get; set; }
        public float MinusL2SNRVariance { get; set; }
        public float ReferenceL1SNR { get; set; }
        public float ReferenceL2SNR { get; set; }
        public float TestL1SNR { get; set; }
        public float TestL2SNR { get; set; }

        /// <summary>
        /// L1 is compared on C/A for every system.
        /// </summary>
        public GNSS.Signal L1ComparisonSignal
        {
            get { return GNSS.Signal.CA; }
        }

        /// <summary>
        /// L2 is compared on E for GPS and on C/A for GLONASS, the signals MeasurementSet.CSVString
        /// and SNRTotaller use.
        /// </summary>
        public GNSS.Signal L2ComparisonSignal
        {
            get { return (System == GNSS.System.GPS) ? GNSS.Signal.E : GNSS.Signal.CA; }
        }
        #endregion
        #region instance methods
        public SNRCompare(GNSS.System system, byte svid)
        {
            System = system;
            SVID = svid;
        }
        #endregion
    }
}
