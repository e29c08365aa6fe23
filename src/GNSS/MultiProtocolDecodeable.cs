/*
 * Base for records that decode from either DCOL or TSIP2 data, with Decode choosing the decoder by
 * the data's protocol tag.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
    
    [Serializable]
    public abstract class MultiProtocolDecodeable
    {
        public abstract bool DecodeFromDCOL(DCOLData data);
        public abstract bool DecodeFromTSIP2(TSIP2Data data);

        /// <summary>
        /// Any protocol other than DCOL or TSIP2 returns false without decoding.
        /// </summary>
        public bool Decode(MultiProtocolData data)
        {
            switch (data.Protocol)
            {
                case MultiProtocolData.ProtocolType.DCOL:
                    return DecodeFromDCOL(data as DCOLData);
                case MultiProtocolData.ProtocolType.TSIP2:
                    return DecodeFromTSIP2(data as TSIP2Data);
                default:
                    return false;
            }
        }

    }
}
