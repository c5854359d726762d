/*
 * Hosts a video renderer window and turns the panel's own mouse and keyboard messages into four
 * public events, which VideoDisplay subscribes to. On every size change it walks all child
 * windows, nested ones included, and moves each one titled "ActiveMovie Window" to cover the
 * panel's client area. It also holds Win32 declarations, a helper that turns an error code into
 * text, and a helper that fits an image into a window at the image's aspect ratio.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace VideoDisplay
{
    public partial class VideoPanel : Panel
    {
        #region windows message

        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_CHAR = 0x0102;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_SIZE = 0x5;

        #endregion

        /// <summary>
        /// One delegate instance per panel, held in a field and reused for every enumeration.
        /// </summary>
        private WNDENUMPROC WndEnumProcCB = new WNDENUMPROC(EnumChildProc);

        public VideoPanel()
        {
            InitializeComponent();
            this.DoubleBuffered = true;
            this.SizeChanged += new EventHandler(this.VideoPanel_SizeChanged);
        }

        #region window event

        /// <summary>
        /// Fits the video renderer's child window to the panel's new client area.
        /// </summary>
        private void VideoPanel_SizeChanged(object sender, EventArgs e)
        {
            // Left and Top stay 0, so the rectangle's Width and Height equal the panel's; on a
            // 400x300 panel each matching child moves to 0,0 with size 400x300.
            RECT rc = new RECT();
            rc.Right = Width;
            rc.Bottom = Height;
            EnumChildWindows(Handle, WndEnumProcCB, ref rc);
        }

        /// <summary>
        /// Mouse move, double-click and character messages stop here and are raised only as this
        /// class's events, the mouse ones with null arguments. The left-button release is raised as
        /// click and then passed on to the base handler.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                //mouse event
                case WM_MOUSEMOVE: // Capture mouse move
                    this.mouseMove(this, null);
                    break;
                case WM_LBUTTONDBLCLK: // Capture double-clicks
                    this.doubleClick(this, null);
                    break;
                case WM_LBUTTONUP:
                    this.click(this, null);
                    base.WndProc(ref m);
                    break;
                //keyboard event
                case WM_CHAR:
                    // The WParam of a character message holds the character code, so it is cast
                    // straight to char.
                    KeyPressEventArgs keyArgs = new KeyPressEventArgs((char)(int)m.WParam);
                    this.keyPress(this, keyArgs);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        #endregion

        #region external event

        public event EventHandler doubleClick;
        public event KeyPressEventHandler keyPress;
        public event MouseEventHandler mouseMove;
        public event EventHandler click;

        #endregion

        #region windows api

        [DllImport("user32.dll", SetLastError = true)]
        static extern int EnumChildWindows(IntPtr hWndParent, WNDENUMPROC lpEnumProc, ref RECT rc);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool BRePaint);

        [DllImport("Kernel32.dll")]
        public static extern int FormatMessage(int flag, ref IntPtr source, int msgid, int langid, ref string buf, int size, ref IntPtr args);

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        /// <summary>
        /// Height and Width are derived from the four edges rather than stored.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        [System.Serializable()]
        public struct RECT
        {
            public int Bottom;
            public int Left;
            public int Right;
            public int Top;
            public int Height
            {
                get { return Bottom - Top; }
            }
            public int Width
            {
                get { return Right - Left; }
            }
        }

        /// <summary>
        /// Asks FormatMessage for the text of a Win32 error code and returns whatever it writes
        /// into msg.
        /// </summary>
        public static string GetSysErrMsg(int errCode)
        {
            IntPtr tempptr = IntPtr.Zero;
            string msg = null;
            FormatMessage(0x1300, ref tempptr, errCode, 0, ref msg, 255, ref tempptr);
            return msg;
        }

        private delegate int WNDENUMPROC(IntPtr hwnd, ref RECT rc);
        /// <summary>
        /// Called once per child window; only windows whose title is exactly "ActiveMovie Window"
        /// are moved to rc. Returning 1 continues the enumeration, so every match is resized, not
        /// only the first.
        /// </summary>
        public static int EnumChildProc(IntPtr hwnd, ref RECT rc)
        {
            StringBuilder strBuilder = new StringBuilder(100);
            GetWindowText(hwnd, strBuilder, 100);
            if (strBuilder.ToString().CompareTo("ActiveMovie Window") == 0)
            {
                int ret = MoveWindow(hwnd, rc.Left, rc.Top, rc.Width, rc.Height, true);
                if (ret != 1)
                {
                    int err = Marshal.GetLastWin32Error();
                    string errMsg = VideoPanel.GetSysErrMsg(err);
                }
            }

            return 1;
        }

        /// <summary>
        /// Fits an imgW x imgH image into a wndW x wndH window, centred, with bars at the sides or
        /// at top and bottom. Example: 640x480 into 800x400 gives ratios 1.33 &lt; 2.0, so
        /// w=400*640/480=533, h=400, x=(800-533)/2=133, y=0, and the rectangle spans 133..666 by
        /// 0..400.
        /// </summary>
        private static RECT GetRenderRect(int imgW, int imgH, int wndW, int wndH)
        {
            RECT rt = new RECT();

            int x = 0, y = 0, w = 0, h = 0;
            float imgRatio = (float)imgW / imgH;
            float wndRatio = (float)wndW / wndH;
            if (imgRatio < wndRatio)
            {
                w = wndH * imgW / imgH;
                h = wndH;
                x = (wndW - w) / 2;
                y = 0;
            }
            else
            {
                w = wndW;
                h = wndW * imgH / imgW;
                x = 0;
                y = (wndH - h) / 2;
            }

            rt.Left = x;
            rt.Top = y;
            rt.Right = rt.Left + w;
            rt.Bottom = rt.Top + h;

            return rt;
        }
        #endregion
    }
}
