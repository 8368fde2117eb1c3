/*
 * A hidden native window that listens for WM_DEVICECHANGE and, on each one, has the USB detector
 * re-enumerate current devices on a thread pool task, so the window's message handling isn't held
 * up.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalbeLix
{
    public class MessageSink : NativeWindow
    {
        const int WM_DEVICECHANGE = 0x219;

        private UsbDetector _usbDetector;

        public MessageSink(UsbDetector usbDetector)
        {
            CreateParams cp = new CreateParams();
            CreateHandle(cp);
            Application.ApplicationExit += Application_ApplicationExit;
            _usbDetector = usbDetector;
        }

        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            ReleaseHandle();
        }

        protected override void WndProc(ref Message m)
        {
            var msgType = m.Msg;

            switch(msgType)
            {
                case WM_DEVICECHANGE:

                    // The task is not awaited, so rapid device changes can run several
                    // enumerations at once.
                    Task.Run(() =>
                    {
                        _usbDetector.EnumerateCurrentDevices(true);
                        return;
                    });
                    break;
            }


            // Every message, handled or not, still goes on to the default processing.
            base.WndProc(ref m);
        }

    }
}
