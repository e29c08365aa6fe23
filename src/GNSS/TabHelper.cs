/*
 * Keeps one shared indentation level and turns it into leading spaces. Instance creates the single
 * object on first use, at level zero. Inc and Dec move the level, and Dec never goes below zero.
 * TabString returns two spaces per level, so level 3 gives six spaces.
 */
namespace Brimeto.LORVAREL.GNSS
{
    public class TabHelper
    {
        #region fields
        // keeps a single instance of the tab helper
        static TabHelper m_This;

        // How many spaces make up one tab
        private const int m_TabSize = 2;

        // current tab index
        int m_TabIndex;
        #endregion
        #region properties
        public static TabHelper Instance
        {
            get
            {
                if (m_This == null)
                {
                    m_This = new TabHelper(0);
                }
                return m_This;
            }
        }
        #endregion
        #region instance methods
        private TabHelper(int index)
        {
            m_TabIndex = index;
        }
        public void Inc()
        {
            m_TabIndex++;
        }
        public void Dec()
        {
            m_TabIndex--;
            if (m_TabIndex < 0)
            { 
                m_TabIndex = 0;
            }
        }

        public string TabString()
        {
            return new string(' ', (m_TabIndex * m_TabSize));
        }
        #endregion
    }
}
