/*
 * Pairs two epoch headers, holding them in private fields that the constructor sets in the order
 * given.
 */
namespace Brimeto.LORVAREL.GNSS
{
    public class EpochHeaderCompareData
    {
        #region fields
        private EpochHeader m_EpochHeader1;
        private EpochHeader m_EpochHeader2;
        #endregion
        #region instance methods
        public EpochHeaderCompareData(EpochHeader e1, EpochHeader e2) 
        {
            m_EpochHeader1 = e1;
            m_EpochHeader2 = e2;
        }
        #endregion
    }
}
