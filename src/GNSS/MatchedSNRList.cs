/*
 * Holds one matched epoch, with its time and the reference and test SNR lists, all fixed at
 * construction. ToString prints the epoch line, then a Reference: heading and the reference list,
 * a blank line, and a Test: heading with the test list.
 */
using System.Linq;
using System.Text;

namespace Brimeto.LORVAREL.GNSS
{
    public class MatchedSNRList
    {
        #region properties
        public double Epoch { get; private set; }
        public SNRList RefSNRList { get; private set; }
        public SNRList TestSNRList { get; private set; }
        #endregion
        #region instance methods
        public MatchedSNRList(double epoch, SNRList refList, SNRList testList)
        {
            Epoch = epoch;
            RefSNRList = refList;
            TestSNRList = testList;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("Epoch {0}", Epoch));
            sb.AppendLine("Reference:");
            sb.Append(RefSNRList.ToString());
            sb.AppendLine("");
            sb.AppendLine("Test:");
            sb.Append(TestSNRList.ToString());
            return sb.ToString();
        }
        #endregion
    }
}
