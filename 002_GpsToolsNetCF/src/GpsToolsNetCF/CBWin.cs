/*
 * Hidden Windows CE message window whose handle the native parser is given; every message it
 * receives is passed unchanged to the owning NmeaParser's OnMessage.
 */
using Microsoft.WindowsCE.Forms;

namespace GpsToolsNETcf
{
    internal class CBWin : MessageWindow
    {
        internal NmeaParser Parent;

        internal const int WM_USER = 0x400;
        internal const int WM_GPSTOOLS_EV = WM_USER + 101;

        internal CBWin(NmeaParser parent)
        {
            Parent = parent;
        }

        protected override void WndProc(ref Message msg)
        {
            Parent.OnMessage(msg);
        }
    }
}
