/*
 * Holds two integer flags, one for mouse and one for touch, each set to zero when constructed.
 */
using SylaNia.DataLayer;

namespace AlraTro.DataLayer
{
    public class MouseAndTouch
    {
        public int mouseflag
        {
            get;
            set;
        }
        public int touchflag
        {
            get;
            set;
        }
        public MouseAndTouch()
        {
            mouseflag = 0;
            touchflag = 0;
        }
    }
}
