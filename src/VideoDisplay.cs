/*
 * Shows a remote and a local video panel in one COM-exposed user control: one panel fills the
 * control and the other sits as a 16:9 inset in its bottom-right corner. Double-clicking the inset
 * swaps the two roles. Double-clicking the large panel toggles a borderless topmost form that
 * covers the current screen, and SetParent moves the panels into that form. The fields isSwapped
 * and isFullScreen together select one of four layouts, and every handler that places panels reads
 * them, so each layout change must update them together. A polling timer turns mouse moves into
 * single enter and leave events for COM event sinks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Timers;
using System.Threading;
using Timer = System.Timers.Timer;

namespace VideoDisplay
{
    /// <summary>
    /// Parameterless handler types for the three events the control raises; they carry no
    /// arguments, which matches the argument-free methods of ControlEvents.
    /// </summary>
    public delegate void MouseEnterHandler();
    public delegate void MouseLeaveHandler();
    public delegate void ClickHandler();


    /// <summary>
    /// Source interface for COM event sinks: ComSourceInterfaces on VideoDisplay binds each method
    /// here by name to the class event of the same name, and the DispId values fix the dispatch
    /// numbers that sinks see.
    /// </summary>
    [Guid("800795C2-F902-48C5-8F7E-DB8F79200934")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ControlEvents
    {
        [DispId(1)]
        void OnVideoDisplayMouseEnter();
        [DispId(2)]
        void OnVideoDisplayMouseLeave();
        [DispId(3)]
        void OnVideoDisplayClick();

    }
    /// <summary>
    /// COM interface with a fixed GUID; VideoDisplay implements it so a COM host can ask the
    /// control which safety options it supports and has enabled.
    /// </summary>
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        void GetInterfaceSafetyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions);
    }

    [ComSourceInterfaces(typeof(ControlEvents))]
    [Guid("98830430-5DA4-4a0d-8CCA-66B449E3206C")]
    public partial class VideoDisplay : UserControl, IObjectSafety
    {
        #region constants

        /// <summary>
        /// Left-button double-click message, intercepted in WndProc before the base handler sees
        /// it.
        /// </summary>
        private const int WM_LBUTTONDBLCLK = 0x0203;
        /// <summary>
        /// The inset is 35% of the base width, and its height follows from that width at 16:9; see
        /// GetFloatPanelPos.
        /// </summary>
        const float FLOAT_FORM_WIDTH_RATIO = 0.35f;
        const float FLOAT_FORM_RESOLUTION_RATIO = 16f / 9f;

        #endregion
        #region members

        /// <summary>
        /// True while both panels are children of fullWindow instead of this control.
        /// </summary>
        private bool isFullScreen = false;
        /// <summary>
        /// False means remote fills the base area and local is the inset; true means the roles are
        /// reversed.
        /// </summary>
        private bool isSwapped = false;
        /// <summary>
        /// Created once and reused: each entry to full screen resizes and shows it, and each exit
        /// hides it.
        /// </summary>
        private Form fullWindow = new Form();
        private VideoPanel remotePanel = new VideoPanel();
        private VideoPanel localPanel = new VideoPanel();

        /// <summary>
        /// Visibility applied to whichever panel is the inset when a layout is built, so while
        /// swapped it governs the remote inset.
        /// </summary>
        private bool isLocalVisible = true;

        #endregion

         #region Event

        public event MouseEnterHandler OnVideoDisplayMouseEnter;
        public event MouseLeaveHandler OnVideoDisplayMouseLeave;
        public event ClickHandler OnVideoDisplayClick;

        #endregion

        #region



        /// <summary>
        /// Polls the cursor every 100 ms from the first mouse move until the cursor leaves;
        /// bMouseEnter records that the enter event was raised and no leave has followed yet.
        /// </summary>
        private Timer aTimer;
        private bool bMouseEnter = false;
        public delegate void DetectMousePositionDelegate();

        #endregion

        public VideoDisplay()
        {
            InitializeComponent();

            this.DoubleBuffered = true;
            // Elapsed on a System.Timers.Timer runs on a thread-pool thread, which is why
            // OnTimedEvent marshals the work to the UI thread; the timer starts later, in
            // VideoDisplay_MouseMove.
            this.aTimer = new System.Timers.Timer(100);
            this.aTimer.Enabled = false;
            this.aTimer.Elapsed += new ElapsedEventHandler(this.OnTimedEvent);
        }

        #region support ActiveX methord

        /// <summary>
        /// Reports the same fixed option values whatever interface is asked about.
        /// </summary>
        public void GetInterfaceSafetyOptions(int riid,out int pdwSupportedOptions,out int pdwEnabledOptions)
        {
            pdwSupportedOptions = 1;
            pdwEnabledOptions = 2;
        }
        public void SetInterfaceSafetyOptions(int riid,int dwOptionsSetMask,int dwEnabledOptions)
        {
        }

        #endregion

        #region public methord

        /// <summary>
        /// Setting this only stores the flag, which takes effect at the next layout change;
        /// ShowLocalVideo also shows or hides the panel at once.
        /// </summary>
        public bool IsLocalVisible
        {
            get { return isLocalVisible; }
            set { isLocalVisible = value; }

        }

        /// <summary>
        /// Reading Handle creates the panel's window if it does not exist yet; SetParent moves
        /// between this control and fullWindow keep the same handle.
        /// </summary>
        public IntPtr GetRemoteVideoHWnd()
        {
            return remotePanel.Handle;
        }

        public IntPtr GetLocalVideoHWnd()
        {
            return localPanel.Handle;
        }

        /// <summary>
        /// Ignored while swapped, when the local panel is the large one; otherwise it stores the
        /// flag and shows or hides localPanel immediately.
        /// </summary>
        public void ShowLocalVideo(bool bShow)
        {
            if (isSwapped)
            {
                return;
            }

            isLocalVisible = bShow;

            if(bShow)
            {
                localPanel.Show();
            }
            else
            {
                localPanel.Hide();
            }
        }

        #endregion

        #region winodws event
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // Not passed to the base handler; a double-click on the control's own surface is
                // handled as one on the remote panel and takes the remote branch of
                // VideoDisplay_DoubleClick.
                case WM_LBUTTONDBLCLK: // Capture double-clicks
                    this.VideoDisplay_DoubleClick(remotePanel, null);
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// The panel is hidden while it is moved to a new parent window and resized, then shown
        /// again only if isShow is true. That way it never appears half-placed on either parent.
        /// It is then brought to the front, so the panel placed last lies on top.
        /// </summary>
        private void SetVideoPanelPos(Panel videoPanel, IntPtr parentHandle, int x, int y, int width, int height, bool isShow = true)
        {
            videoPanel.Hide();
            SetParent(videoPanel.Handle, parentHandle);
            videoPanel.Location = new Point(x, y);
            videoPanel.Width = width;
            videoPanel.Height = height;
            videoPanel.Visible = isShow;
            videoPanel.BringToFront();
        }

        /// <summary>
        /// Places the inset in the bottom-right corner. For the designer size 310x258: width
        /// (int)(310*0.35)=108, height (int)(108/(16/9))=60, X=310-108=202, Y=258-60=198.
        /// </summary>
        private void GetFloatPanelPos(int baseFormWidth, int baseFormHeight, out int floatFormX, out int floatFormY, out int floatFormWidth, out int floatFormHeight)
        {
            floatFormWidth = (int)(baseFormWidth * FLOAT_FORM_WIDTH_RATIO);
            floatFormHeight = (int)(floatFormWidth / FLOAT_FORM_RESOLUTION_RATIO);
            floatFormX = baseFormWidth - floatFormWidth;
            floatFormY = baseFormHeight - floatFormHeight;
        }

        /// <summary>
        /// The sender decides the action. Double-clicking the current inset makes it the large
        /// panel in the current mode. Double-clicking the large panel toggles full screen and keeps
        /// it large. A sender that is neither panel, such as this control through its DoubleClick
        /// event, changes nothing.
        /// </summary>
        private void VideoDisplay_DoubleClick(object sender, EventArgs e)
        {
            int floatFormX = 0;
            int floatFormY = 0;
            int floatFormWidth = 0;
            int floatFormHeight = 0;

            Panel currentPanel = sender as Panel;
            if (remotePanel == currentPanel)
            {
                // Remote is the inset: make it the large panel again, staying in full screen or in
                // the control as before.
                if (isSwapped)
                {
                    if (isFullScreen)
                    {
                        Screen s = Screen.FromControl(this);
                        SetVideoPanelPos(remotePanel, fullWindow.Handle, 0, 0, s.Bounds.Width, s.Bounds.Height);

                        GetFloatPanelPos(s.Bounds.Width, s.Bounds.Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                        SetVideoPanelPos(localPanel, fullWindow.Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                    }
                    else
                    {
                        SetVideoPanelPos(remotePanel, Handle, 0, 0, Width, Height);
                        GetFloatPanelPos(Width, Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                        SetVideoPanelPos(localPanel, Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                    }
                    isSwapped = false;
                }
                else
                {
                     // Remote is already large: leave full screen or enter it.
                     if (isFullScreen)
                     {
                         // The form is hidden first, then the panels are moved back and laid out
                         // from this control's own size.
                         fullWindow.Hide();
                         SetVideoPanelPos(remotePanel, Handle, 0, 0, Width, Height);
                         GetFloatPanelPos(Width, Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                         SetVideoPanelPos(localPanel, Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                         isFullScreen = false;
                     }
                     else
                     {
                         // Full screen uses the bounds of the screen holding most of this control;
                         // the panels are placed in the form before it is shown, so they are in
                         // position when it appears.
                         Screen s = Screen.FromControl(this);
                         SetVideoPanelPos(remotePanel, fullWindow.Handle, 0, 0, s.Bounds.Width, s.Bounds.Height);

                         GetFloatPanelPos(s.Bounds.Width, s.Bounds.Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight );
                         SetVideoPanelPos(localPanel, fullWindow.Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                         // The form takes the screen's X and Y as well as its size, which matters
                         // on a screen whose bounds do not start at 0,0.
                         fullWindow.Location = new Point(s.Bounds.X, s.Bounds.Y);
                         fullWindow.Width = s.Bounds.Width;
                         fullWindow.Height = s.Bounds.Height;
                         fullWindow.Show();
                         isFullScreen = true;
                     }
                }
                
            }
            else if (localPanel == currentPanel)
            {
                // Local is the inset: make it the large panel; remote takes the inset position and
                // follows isLocalVisible.
                if (!isSwapped)
                {
                    if (isFullScreen)
                    {
                        Screen s = Screen.FromControl(this);
                        SetVideoPanelPos(localPanel, fullWindow.Handle, 0, 0, s.Bounds.Width, s.Bounds.Height);

                        GetFloatPanelPos(s.Bounds.Width, s.Bounds.Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                        SetVideoPanelPos(remotePanel, fullWindow.Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                    }
                    else
                    {
                        SetVideoPanelPos(localPanel, Handle, 0, 0, Width, Height);
                        GetFloatPanelPos(Width, Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                        SetVideoPanelPos(remotePanel, Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                    }
                    isSwapped = true;
                }
                else
                {
                    // Local is already large: the same full-screen toggle as the remote branch,
                    // with the roles reversed.
                    if (isFullScreen)
                    {
                        fullWindow.Hide();
                        SetVideoPanelPos(localPanel, Handle, 0, 0, Width, Height);
                        GetFloatPanelPos(Width, Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                        SetVideoPanelPos(remotePanel, Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                        isFullScreen = false;
                    }
                    else
                    {
                        Screen s = Screen.FromControl(this);
                        SetVideoPanelPos(localPanel, fullWindow.Handle, 0, 0, s.Bounds.Width, s.Bounds.Height);

                        GetFloatPanelPos(s.Bounds.Width, s.Bounds.Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                        SetVideoPanelPos(remotePanel, fullWindow.Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                        fullWindow.Location = new Point(s.Bounds.X, s.Bounds.Y);
                        fullWindow.Width = s.Bounds.Width;
                        fullWindow.Height = s.Bounds.Height;
                        fullWindow.Show();
                        isFullScreen = true;
                    }
                }
            }
        }

        private void VideoDisplay_SizeChanged(object sender, EventArgs e)
        {
            // Only the windowed layout follows the control's size. In full screen the panels
            // belong to fullWindow, and the layout is rebuilt from the current size when full
            // screen ends. Here the panels are already children, so plain location and size
            // changes suffice without SetParent.
            if (!isFullScreen)
            {
                int floatFormX = 0;
                int floatFormY = 0;
                int floatFormWidth = 0;
                int floatFormHeight = 0;
                GetFloatPanelPos(Width, Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                if (isSwapped)
                {
                    localPanel.Location = new Point(0, 0);
                    localPanel.Width = Width;
                    localPanel.Height = Height;
                    remotePanel.Location = new Point(floatFormX, floatFormY);
                    remotePanel.Width = floatFormWidth;
                    remotePanel.Height = floatFormHeight;
                }
                else
                {
                    remotePanel.Location = new Point(0, 0);
                    remotePanel.Width = Width;
                    remotePanel.Height = Height;
                    localPanel.Location = new Point(floatFormX, floatFormY);
                    localPanel.Width = floatFormWidth;
                    localPanel.Height = floatFormHeight;
                }
            }
        }

        private void VideoDisplay_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Escape leaves full screen and keeps the swap state; other keys, and any key outside
            // full screen, do nothing.
            if (isFullScreen)
            {
                if (e.KeyChar == (char)Keys.Escape)
                {
                    fullWindow.Hide();
                    int floatFormX = 0;
                    int floatFormY = 0;
                    int floatFormWidth = 0;
                    int floatFormHeight = 0;
                    // The inset is computed from this control's size, not the screen's, because
                    // the panels return here.
                    GetFloatPanelPos(Width, Height, out floatFormX, out floatFormY, out floatFormWidth, out floatFormHeight);
                    if (isSwapped)
                    {
                        SetVideoPanelPos(localPanel, Handle, 0, 0, Width, Height);
                        SetVideoPanelPos(remotePanel, Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                    }
                    else
                    {
                        SetVideoPanelPos(remotePanel, Handle, 0, 0, Width, Height);
                        SetVideoPanelPos(localPanel, Handle, floatFormX, floatFormY, floatFormWidth, floatFormHeight, isLocalVisible);
                    }
                    isFullScreen = false;
                }
            }
        }

        /// <summary>
        /// Any exception from raising the event, including when no handler is attached, is caught
        /// and dropped.
        /// </summary>
        private void VideoDisplay_Click(object sender, EventArgs e)
        {
            try
            {
                OnVideoDisplayClick();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Invoke blocks the timer thread until DetectMousePosition has run on the UI thread, where
        /// control and cursor properties are read.
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            this.Invoke(new DetectMousePositionDelegate(DetectMousePosition));
        }

        /// <summary>
        /// Edge-triggered: enter is raised once when the cursor first lies inside the control's
        /// screen rectangle, and leave once when it is next found outside. Leaving also stops
        /// polling until the next mouse move restarts it. Exceptions from raising either event are
        /// swallowed.
        /// </summary>
        private void DetectMousePosition()
        {
            try
            {
                if (RectangleToScreen(ClientRectangle).Contains(MousePosition))
                {
                    if (!bMouseEnter)
                    {
                        bMouseEnter = true;
                        OnVideoDisplayMouseEnter();
                    }
                }
                else
                {
                    if (bMouseEnter)
                    {
                        bMouseEnter = false;
                        aTimer.Stop();
                        OnVideoDisplayMouseLeave();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private void VideoDisplay_MouseMove(object sender, MouseEventArgs e)
        {
            // Starts polling only before an enter has been raised; while the cursor stays inside,
            // the timer is already running.
            if (!bMouseEnter)
            {
                this.aTimer.Start();
            }
        }
        #endregion

        #region other window event

        private void VideoDisplay_Load(object sender, EventArgs e)
        {
            // Both panels are parented to this control's window and then added to Controls. The
            // remote panel is added first and the local inset is brought to the front after it,
            // so the remote panel sits under the later local inset.
            SetParent(remotePanel.Handle, Handle);
            remotePanel.BackColor = Color.Black;
            SetVideoPanelPos(remotePanel, Handle, 0, 0, Width, Height);
            Controls.Add(remotePanel);

            SetParent(localPanel.Handle, Handle);
            localPanel.BackColor = Color.Black;
            int x = 0;
            int y = 0;
            int width = 0;
            int height = 0;
            GetFloatPanelPos(Width, Height, out x, out y, out width, out height);
            SetVideoPanelPos(localPanel, Handle, x, y, width, height, isLocalVisible);
            Controls.Add(localPanel);
            localPanel.BringToFront();

            // The panels handle these window messages themselves and raise their own events
            // instead of the Control events, so these subscriptions are how this control sees
            // input over the video.
            remotePanel.doubleClick += VideoDisplay_DoubleClick;
            localPanel.doubleClick += VideoDisplay_DoubleClick;
            remotePanel.keyPress += VideoDisplay_KeyPress;
            localPanel.keyPress += VideoDisplay_KeyPress;

            remotePanel.mouseMove += VideoDisplay_MouseMove;
            localPanel.mouseMove += VideoDisplay_MouseMove;

            remotePanel.click += VideoDisplay_Click;
            localPanel.click += VideoDisplay_Click;

            // fullWindow is set up once here as a borderless, topmost form outside the taskbar;
            // the double-click and Escape handlers show and hide it.
            fullWindow.ShowInTaskbar = false;
            // Placed by hand, so the location set before the first Show is kept.
            fullWindow.StartPosition = FormStartPosition.Manual;
            fullWindow.BackColor = Color.Black;
            fullWindow.FormBorderStyle = FormBorderStyle.None;
            fullWindow.TopMost = true;
            fullWindow.Hide();
            // Key presses that reach the form itself can also end full screen with Escape.
            fullWindow.KeyPress += VideoDisplay_KeyPress;
        }

        #endregion

        #region windows api

        /// <summary>
        /// Moves a panel's window between this control and fullWindow.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr GetDesktopWindow();

        #endregion
    } 
}
