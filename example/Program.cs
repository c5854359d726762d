using System;
using System.Windows.Forms;

namespace ExampleHost
{
    /// <summary>
    /// A host of the control: a form that it fills, with a check box that shows or hides the
    /// local video. It prints the video window handles and one line for each event.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form { Text = "VideoDisplay example", Width = 640, Height = 400 };
            VideoDisplay.VideoDisplay display = new VideoDisplay.VideoDisplay { Dock = DockStyle.Fill };
            CheckBox localVideo = new CheckBox { Text = "Local video", Checked = true, Dock = DockStyle.Top };

            localVideo.CheckedChanged += (s, e) => display.ShowLocalVideo(localVideo.Checked);
            display.OnVideoDisplayClick += () => Console.WriteLine("OnVideoDisplayClick");
            display.OnVideoDisplayMouseEnter += () => Console.WriteLine("OnVideoDisplayMouseEnter");
            display.OnVideoDisplayMouseLeave += () => Console.WriteLine("OnVideoDisplayMouseLeave");

            form.Controls.Add(display);
            form.Controls.Add(localVideo);
            form.Shown += (s, e) => Console.WriteLine("remote video window: 0x{0:x}, local video window: 0x{1:x}",
                display.GetRemoteVideoHWnd().ToInt64(), display.GetLocalVideoHWnd().ToInt64());
            Application.Run(form);
        }
    }
}
