/*
 * A ListView that paints through an off-screen buffer and drops background-erase notifications, so
 * redrawing does not flicker.
 */
using System.Windows.Forms;

namespace ScienceKit
{
    // Using a listview control without flashing: http://www.codeproject.com/cs/miscctrl/FlickerFreeListView.asp
    public class ListViewEx : System.Windows.Forms.ListView
    {
        public ListViewEx()
        {
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint,true);
            // Without EnableNotifyMessage the override below would not be called.
            this.SetStyle(ControlStyles.EnableNotifyMessage,true);
        }
    
        protected override void OnNotifyMessage(System.Windows.Forms.Message m)
        {
            //Filter out the WM_ERASEBKGND message.
            if(m.Msg != 0x14)
                base.OnNotifyMessage(m);
        }
    }
}
