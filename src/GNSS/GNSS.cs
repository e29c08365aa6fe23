/*
 * Shared enums for constellation, carrier frequency and tracking signal, plus a bit test helper.
 * Decoders cast raw protocol bytes straight into these enums, so each member's implicit value must
 * match the wire code. The values count up from zero in declaration order.
 */
namespace Brimeto.LORVAREL.GNSS
{
    public class GNSS
    {
        public enum System
        {
            GPS,        //# = tsipc->GNSS_SystemGPS = 0
            SBAS,       //# = tsipc->GNSS_SystemSBAS = 1
            GLONASS,    //# = tsipc->GNSS_SystemGLONASS = 2
            Galileo,    //# = tsipc->GNSS_SystemGalileo = 3
            QZSS,       //# = tsipc->GNSS_SystemQZSS = 4
            Beidou2     //# = tsipc->GNSS_SystemBeidou2 = 5
        };

        public enum Frequency
        {
            L1,         //# = tsipc->GNSS_FrequencyL1 = 0
            L2,         //# = tsipc->GNSS_FrequencyL2 = 1
            L5_E5A,     //# = tsipc->GNSS_FrequencyL5_E5A = 2
            E5B,        //# = tsipc->GNSS_FrequencyE5B = 3
            E5A_B,      //# = tsipc->GNSS_FrequencyE5A_B = 4
            E6,         //# = tsipc->GNSS_FrequencyE6 = 5
            B1,         //# = tsipc->GNSS_FrequencyB1 = 6
            B3,         //# = tsipc->GNSS_FrequencyB3 = 7
            E1          //# = tsipc->GNSS_FrequencyE1 = 8
        };

        public enum Signal
        {
            CA,         //# = tsipc->GNSS_SignalCA = 0
            P,          //# = tsipc->GNSS_SignalP = 1
            E,          //# = tsipc->GNSS_SignalE = 2
            L2C_CM,     //# = tsipc->GNSS_SignalL2C_CM = 3
            L2C_CL,     //# = tsipc->GNSS_SignalL2C_CL = 4
            L2C_CM_CL,  //# = tsipc->GNSS_SignalL2C_CM_CL = 5
            L5_I,       //# = tsipc->GNSS_SignalL5_I = 6
            L5_Q,       //# = tsipc->GNSS_SignalL5_Q = 7
            L5_I_Q,     //# = tsipc->GNSS_SignalL5_I_Q = 8
            Y,          //# = tsipc->GNSS_SignalY = 9
            M           //# = tsipc->GNSS_SignalM = 10
        };

        /// <summary>
        /// Returns true when any bit of flag is set in val, so FlagTest(0x12, 0x10) is true and
        /// FlagTest(0x12, 0x01) is false. A multi-bit mask passes if just one of its bits is set.
        /// </summary>
        public static bool FlagTest(byte val, byte flag)
        {
            return ((val & flag) != 0);
        }

    }
}
