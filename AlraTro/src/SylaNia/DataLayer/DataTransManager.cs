/*
 * Keeps a few pieces of shared UI state in a lazily created singleton. These are a string quit
 * flag that starts as "0", a connection index that starts at -1, and two boolean flags for showing
 * the main view and for a running circle button. Each value is read and written through paired Get
 * and Set methods with no checks. The navigatedata struct pairs a type string with current and
 * previous width and height.
 */
using Util;

namespace SylaNia.DataLayer
{
    class DataTransManager
    {

        static DataTransManager instance;
        private DataTransManager()
        {
            m_quitflag = "0";
        }

        public static DataTransManager Instance
        {
            get
            {
                if (instance == null)
                {
                    CreateInstance();
                }
                return instance;
            }
        }

        /// <summary>
        /// Each call replaces the singleton, and the new instance has all values back at their
        /// starting state.
        /// </summary>
        public static void CreateInstance()
        {
            instance = new DataTransManager();
        }
        private string m_quitflag
        {
            get;
            set;
        }
        public void SetQuitFlag(string strin)
        {
            m_quitflag = strin;
        }
        public string GetQuitFlag()
        {
            return m_quitflag;
        }

        /// <summary>
        /// Starts at -1 until SetCurConnectedIndex is called. Any int is accepted.
        /// </summary>
        private int m_curconnectedindex = -1;
        public void SetCurConnectedIndex(int iflag)
        {
            m_curconnectedindex = iflag;
        }

        public int GetCurConnectedIndex()
        {
            return m_curconnectedindex;
        }

        private bool m_showmiainflag = false;
        public void SetShowMainFlag(bool iflag)
        {
            m_showmiainflag = iflag;
        }

        public bool GetShowMainFlag()
        {
            return m_showmiainflag;
        }

        private bool m_circlebuttonrunningflag = false;
        public void SetCircleButtonRunningFlag(bool iflag)
        {
            m_circlebuttonrunningflag = iflag;
        }

        public bool GetCircleButtonRunningFlag()
        {
            return m_circlebuttonrunningflag;
        }

        public struct navigatedata
        {
            public string st_type { get; set; }
            public double st_width { get; set; }
            public double st_oldwidth { get; set; }
            public double st_height { get; set; }
            public double st_oldheight { get; set; }
        }
    }
}
