/*
 * These tests host the video control in a borderless form at the screen origin and drive its two
 * panels with synthetic window messages. They then check the panels' bounds and visibility, the
 * full-screen form, and the stacking of native windows that the X server reports. The constructor
 * shows the host and pumps messages so the handles and layout exist before the panels are looked
 * up. Dispose closes every open form, including any full-screen one. The X class opens its own
 * server connection and uses it for reads and to create native child windows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Display = VideoDisplay.VideoDisplay;
using VideoPanel = VideoDisplay.VideoPanel;

namespace VideoDisplayTests
{
    /// <summary>
    /// The control in a form, as a host shows it, driven by the window messages that the panels
    /// get from the user; what the user sees is read back from the X server.
    /// </summary>
    public class VideoDisplayTests : IDisposable
    {
        /// <summary>
        /// Win32 message numbers; for WM_CHAR the character code travels in wParam, so the tests
        /// pass 27 for Escape.
        /// </summary>
        const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203, WM_CHAR = 0x0102;

        /// <summary>
        /// Placing the host at the origin with no border keeps control coordinates equal to screen
        /// coordinates; at 800x600 it also leaves the host point (900,700) outside every window of
        /// the test.
        /// </summary>
        readonly Form host = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, FormBorderStyle = FormBorderStyle.None, ClientSize = new Size(800, 600) };
        /// <summary>
        /// The 640x360 size is 16:9, so the default inset is 640*0.35 = 224 wide and 224/1.7777778
        /// = 126 high, at (640-224, 360-126) = (416,234).
        /// </summary>
        readonly Display display = new Display { Location = Point.Empty, Size = new Size(640, 360) };
        readonly Control remote, local;

        /// <summary>
        /// The pump after Show lets handles and layout settle; the panels are found only through
        /// the handles the control returns, which also checks that those handles belong to real
        /// panels.
        /// </summary>
        public VideoDisplayTests()
        {
            host.Controls.Add(display);
            host.Show();
            Pump(200);
            remote = Control.FromHandle(display.GetRemoteVideoHWnd());
            local = Control.FromHandle(display.GetLocalVideoHWnd());
        }

        /// <summary>
        /// OpenForms is copied first, because disposing a form removes it from that collection
        /// while it is being enumerated.
        /// </summary>
        public void Dispose()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }
        }

        [Fact]
        public void LoadShowsRemoteVideoWithLocalInsetOnTop()
        {
            Assert.IsType<VideoPanel>(remote);
            Assert.IsType<VideoPanel>(local);
            Assert.Equal(new Rectangle(0, 0, 640, 360), remote.Bounds);
            Assert.Equal(new Rectangle(416, 234, 224, 126), local.Bounds);
            Assert.True(local.Visible);
            AssertLayout(remote, local, false);
        }

        /// <summary>
        /// One double-click on the inset swaps the views; a second one on the now-large local view
        /// enters full screen, where a resize of the control keeps the screen-sized layout.
        /// </summary>
        [Fact]
        public void ResizeRelaysOutBothStatesButNotFullScreen()
        {
            display.Size = new Size(800, 450);
            AssertLayout(remote, local, false);
            Send(local, WM_LBUTTONDBLCLK);
            display.Size = new Size(640, 360);
            AssertLayout(local, remote, false);
            Send(local, WM_LBUTTONDBLCLK);
            display.Size = new Size(800, 450);
            AssertLayout(local, remote, true);
        }

        /// <summary>
        /// A hidden inset stays hidden through full screen and back; once swapped, the local view
        /// is the large one, so hiding it is ignored and IsLocalVisible reports true.
        /// </summary>
        [Fact]
        public void ShowLocalVideoIsRememberedAndIgnoredWhileSwapped()
        {
            display.ShowLocalVideo(false);
            Send(remote, WM_LBUTTONDBLCLK);
            Assert.False(local.Visible);
            Send(remote, WM_LBUTTONDBLCLK);
            Assert.False(local.Visible);
            Assert.False(display.IsLocalVisible);
            display.ShowLocalVideo(true);
            Assert.True(local.Visible);
            Send(local, WM_LBUTTONDBLCLK);
            display.ShowLocalVideo(false);
            Assert.True(local.Visible);
            Assert.True(display.IsLocalVisible);
        }

        [Fact] // With the swap and its undo inside full screen
        public void DoubleClickOnRemoteVideoTogglesFullScreen()
        {
            Send(remote, WM_LBUTTONDBLCLK);
            AssertLayout(remote, local, true);
            Form full = FullScreenForm();
            Assert.True(full.TopMost);
            Assert.Equal(FormBorderStyle.None, full.FormBorderStyle);
            Assert.Equal(Screen.FromControl(display).Bounds, full.Bounds);
            Send(local, WM_LBUTTONDBLCLK);
            AssertLayout(local, remote, true);
            Send(remote, WM_LBUTTONDBLCLK);
            AssertLayout(remote, local, true);
            // A double-click on the control itself, not on a panel, also leaves full screen, back
            // to the unswapped layout inside the host.
            Send(display, WM_LBUTTONDBLCLK);
            AssertLayout(remote, local, false);
        }

        /// <summary>
        /// Double-clicks on the large local view toggle full screen while keeping the swap; only a
        /// double-click on the inset remote view swaps back.
        /// </summary>
        [Fact]
        public void DoubleClickOnInsetSwapsTheViews()
        {
            Send(local, WM_LBUTTONDBLCLK);
            AssertLayout(local, remote, false);
            Send(local, WM_LBUTTONDBLCLK);
            AssertLayout(local, remote, true);
            Send(local, WM_LBUTTONDBLCLK);
            AssertLayout(local, remote, false);
            Send(remote, WM_LBUTTONDBLCLK);
            AssertLayout(remote, local, false);
        }

        [Fact]
        public void EscapeLeavesFullScreenInTheCurrentSwapState()
        {
            // Escape outside full screen changes nothing.
            Send(remote, WM_CHAR, 27);
            AssertLayout(remote, local, false);
            display.ShowLocalVideo(false);
            Send(remote, WM_LBUTTONDBLCLK);
            Send(remote, WM_CHAR, 27);
            Assert.Null(FullScreenForm());
            Assert.False(local.Visible);
            display.ShowLocalVideo(true);
            AssertLayout(remote, local, false);
            Send(local, WM_LBUTTONDBLCLK);
            Send(local, WM_LBUTTONDBLCLK);
            // Escape sent to the full-screen form itself also leaves full screen and keeps the
            // swap.
            Send(FullScreenForm(), WM_CHAR, 27);
            AssertLayout(local, remote, false);
        }

        [Fact]
        public void ButtonUpOnEitherVideoRaisesClick()
        {
            // Raised while no handler is attached; this must not throw, and it is not counted.
            Send(remote, WM_LBUTTONUP);
            int clicks = 0;
            display.OnVideoDisplayClick += () => clicks++;
            Send(remote, WM_LBUTTONUP);
            Send(local, WM_LBUTTONUP);
            Assert.Equal(2, clicks);
        }

        [Fact]
        public void EachVisitRaisesEnterOnceThenLeaveOnce()
        {
            int enters = 0, leaves = 0;
            display.OnVideoDisplayMouseEnter += () => enters++;
            display.OnVideoDisplayMouseLeave += () => leaves++;
            for (int visit = 1; visit <= 2; visit++)
            {
                // The cursor is placed over the control and a move is sent, so the control sees
                // the mouse both by message and by position.
                Cursor.Position = display.PointToScreen(new Point(100, 100));
                Send(remote, WM_MOUSEMOVE);
                Pump(500);
                Assert.Equal((visit, visit - 1), (enters, leaves));
                // Relative to the 800x600 host, (900,700) lies outside it, so the pump gives the
                // control time to notice the departure.
                Cursor.Position = host.PointToScreen(new Point(900, 700));
                Pump(500);
                Assert.Equal((visit, visit), (enters, leaves));
            }
        }

        [Fact]
        public void RendererWindowFollowsThePanel()
        {
            // Only the native child named as the renderer must track the panel's size; the other
            // one keeps the 10x10 it was created with.
            IntPtr renderer = X.CreateChild(remote.Handle, "ActiveMovie Window");
            IntPtr other = X.CreateChild(remote.Handle, "Other Window");
            display.Size = new Size(800, 450);
            Pump(100);
            Assert.Equal(new Rectangle(0, 0, 800, 450), X.Geometry(renderer));
            Assert.Equal(new Rectangle(0, 0, 10, 10), X.Geometry(other));
        }

        [Fact]
        public void GetSysErrMsgGivesTheSystemText()
        {
            // 2: the file was not found.
            Assert.Contains("file", VideoPanel.GetSysErrMsg(2));
        }

        [Fact]
        public void ControlAndItsEventsAreVisibleToCom()
        {
            foreach (ICustomAttributeProvider type in new ICustomAttributeProvider[] { typeof(Display).Assembly, typeof(Display), typeof(VideoDisplay.ControlEvents) })
            {
                // A type that has no ComVisible attribute passes; only an explicit false fails.
                Assert.DoesNotContain(type.GetCustomAttributes(typeof(ComVisibleAttribute), false), a => !((ComVisibleAttribute)a).Value);
            }
            var source = (ComSourceInterfacesAttribute)Attribute.GetCustomAttribute(typeof(Display), typeof(ComSourceInterfacesAttribute));
            Assert.Equal(typeof(VideoDisplay.ControlEvents).FullName, source.Value);
        }

        /// <summary>
        /// The large view fills the control, or the screen in full screen, and the inset sits at
        /// the bottom right on top of it, both inside that window.
        /// </summary>
        void AssertLayout(Control large, Control inset, bool fullScreen)
        {
            // The pump lets pending layout and window changes reach the X server before they are
            // read.
            Pump(100);
            Size area = fullScreen ? Screen.FromControl(display).Bounds.Size : display.ClientSize;
            // For 800x450 the inset is 800*0.35 = 280 wide and (int)(280/1.7777778) = 157 high, at
            // (520,293).
            int width = (int)(area.Width * 0.35f), height = (int)(width / 1.7777778f);
            Assert.Equal(new Rectangle(Point.Empty, area), large.Bounds);
            Assert.Equal(new Rectangle(area.Width - width, area.Height - height, width, height), inset.Bounds);
            Assert.Equal(fullScreen, FullScreenForm() != null);
            IntPtr window = fullScreen ? FullScreenForm().Handle : display.Handle;
            // The panels' X parents must be exactly the children of the containing window, large
            // first because X lists them bottom to top, which puts the inset on top.
            Assert.Equal(new[] { X.Parent(large.Handle), X.Parent(inset.Handle) }, X.Children(window));
        }

        Form FullScreenForm()
        {
            // SingleOrDefault throws if more than one visible form besides the host is open, so a
            // leftover full-screen form fails the test.
            return Application.OpenForms.Cast<Form>().SingleOrDefault(f => f != host && f.Visible);
        }

        static void Send(Control target, int msg, int wParam = 0)
        {
            // OnMessage is called synchronously, bypassing the queue; lParam is zero, so any mouse
            // position in the message is (0,0).
            Message m = Message.Create(target.Handle, msg, (IntPtr)wParam, IntPtr.Zero);
            target.WindowTarget.OnMessage(ref m);
        }

        static void Pump(int milliseconds)
        {
            // The loop runs at least once, so even a short pump processes the queued messages.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            } while (DateTime.Now < end);
        }
    }

    /// <summary>The X server, asked directly, as the user's screen and a video renderer see it.</summary>
    static class X
    {
        const string Lib = "libX11.so.6";
        [DllImport(Lib)] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(Lib)] static extern int XQueryTree(IntPtr d, IntPtr w, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport(Lib)] static extern int XFree(IntPtr data);
        [DllImport(Lib)] static extern IntPtr XCreateSimpleWindow(IntPtr d, IntPtr parent, int x, int y, int width, int height, int border, IntPtr borderPixel, IntPtr background);
        [DllImport(Lib)] static extern int XStoreName(IntPtr d, IntPtr w, string name);
        [DllImport(Lib)] static extern int XMapWindow(IntPtr d, IntPtr w);
        [DllImport(Lib)] static extern int XSync(IntPtr d, bool discard);
        [DllImport(Lib)] static extern int XGetGeometry(IntPtr d, IntPtr w, out IntPtr root, out int x, out int y, out int width, out int height, out int border, out int depth);

        /// <summary>
        /// A null name makes XOpenDisplay use the DISPLAY environment variable; this connection is
        /// separate from the one the forms use.
        /// </summary>
        static readonly IntPtr display = XOpenDisplay(IntPtr.Zero);

        /// <summary>Children from the bottom of the stack to the top.</summary>
        public static IntPtr[] Children(IntPtr window)
        {
            // The count is zero when there are no children, and the list is then not freed.
            XQueryTree(display, window, out _, out _, out IntPtr children, out int count);
            IntPtr[] result = new IntPtr[count];
            if (count > 0)
            {
                Marshal.Copy(children, result, 0, count);
                XFree(children);
            }
            return result;
        }

        public static IntPtr Parent(IntPtr window)
        {
            // The children list is freed even though only the parent is wanted.
            XQueryTree(display, window, out _, out IntPtr parent, out IntPtr children, out _);
            if (children != IntPtr.Zero)
            {
                XFree(children);
            }
            return parent;
        }

        public static IntPtr CreateChild(IntPtr parent, string name)
        {
            // A 10x10 window at (0,0) gives the size that the untracked window is expected to
            // keep.
            IntPtr window = XCreateSimpleWindow(display, parent, 0, 0, 10, 10, 0, IntPtr.Zero, IntPtr.Zero);
            XStoreName(display, window, name);
            XMapWindow(display, window);
            // The sync makes the window exist and be mapped on the server before the control gets
            // a chance to look for it.
            XSync(display, false);
            return window;
        }

        public static Rectangle Geometry(IntPtr window)
        {
            // The sync sends any queued requests first; x and y are relative to the window's
            // parent.
            XSync(display, false);
            XGetGeometry(display, window, out _, out int x, out int y, out int width, out int height, out _, out _);
            return new Rectangle(x, y, width, height);
        }
    }
}
