// Stand-in for the Topaz GemView tablet (its device access and display), which can't be had here.
// The tablet counts as attached while the environment variable GEMVIEW_MODEL is set and not empty; its value is
// the model info. Its display's bounds on the desktop come from GEMVIEW_BOUNDS ("x,y,width,height"), else the
// last screen of the system.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TopazTabletCapture
{
    public class GemViewDeviceAccess : IDisposable
    {
        public string ProductModelInfo { get; } = Environment.GetEnvironmentVariable("GEMVIEW_MODEL");

        public bool Present => !string.IsNullOrEmpty(ProductModelInfo);

        public void Dispose()
        {
        }
    }

    public class GemViewDisplay : IDisposable
    {
        public GemViewDisplay()
        {
            string bounds = Environment.GetEnvironmentVariable("GEMVIEW_BOUNDS");
            if (string.IsNullOrEmpty(bounds))
            {
                Bounds = Screen.AllScreens.Last().Bounds;
            }
            else
            {
                int[] values = bounds.Split(',').Select(int.Parse).ToArray();
                Bounds = new Rectangle(values[0], values[1], values[2], values[3]);
            }
        }

        public Rectangle Bounds { get; }

        public void Dispose()
        {
        }
    }
}
