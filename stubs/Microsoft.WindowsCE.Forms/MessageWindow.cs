// Stand-in for the Compact Framework's Microsoft.WindowsCE.Forms (MessageWindow, Message), which
// Mono does not have. There is no window system here: Hwnd is a function pointer that the native
// GpsLibCE stand-in calls with (msg, wParam, lParam); each call reaches WndProc, on the caller's thread.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.WindowsCE.Forms
{
    /// <summary>
    /// A window message.
    /// </summary>
    public struct Message
    {
        public int Msg;
        public IntPtr WParam;
        public IntPtr LParam;
    }

    /// <summary>
    /// Receives the messages sent to its Hwnd in WndProc.
    /// </summary>
    public class MessageWindow : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SendMessageProc(int msg, IntPtr wParam, IntPtr lParam);

        // kept here so that the delegate behind Hwnd lives as long as the window
        private readonly SendMessageProc m_proc;

        public MessageWindow()
        {
            m_proc = OnSendMessage;
            Hwnd = Marshal.GetFunctionPointerForDelegate(m_proc);
        }

        public IntPtr Hwnd { get; private set; }

        /// <summary>
        /// Destroys the window: its Hwnd is zero from then on.
        /// </summary>
        public void Dispose()
        {
            Hwnd = IntPtr.Zero;
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        private void OnSendMessage(int msg, IntPtr wParam, IntPtr lParam)
        {
            Message m = new Message();
            m.Msg = msg;
            m.WParam = wParam;
            m.LParam = lParam;
            WndProc(ref m);
        }
    }
}
