/*
 * A WinForms window that fills the tablet's display: a screen capture of a host window or display
 * on top, and below it a signing area with the device text, the signature box and a row of seven
 * buttons. Mouse input in the box builds strokes in _strokes while ink is enabled, raising Packet
 * for each point and a (-1,-1,-1) packet at pen up. Each button raises ButtonClickedEvent with its
 * ButtonID. GetSigData turns the strokes into text or a PNG, and SetSigData loads that text back.
 * The HyperDrive_UpdateHost and UpdateLayout methods marshal onto the window's thread through
 * OnGuiThread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SigToolESIDeviceGV;

namespace SigToolESIDeviceGV
{
    /// <summary>
    /// Chooses GetSigData's output: stroke coordinates as text, or a base64 PNG.
    /// </summary>
    public enum SigDataTypeEnum
    {
        SIGSTRING,
        SIGIMAGE
    }
}

namespace TopazTabletCapture
{
    /// <summary>
    /// AddButton ties each button to one of these IDs, and ButtonClickedEvent passes that ID on.
    /// </summary>
    public enum ButtonID
    {
        VerifySubmit,
        Clear,
        Cancel,
        BackOut,
        Close,
        ScrollUp,
        ScrollDown
    }

    public enum GemViewDisplayIdleAppearance
    {
        BLANKWHITE
    }

    public delegate void ButtonClickedHandler(object sender, ButtonID buttonID);

    /// <summary>
    /// X and Y are in signature-box pixels and P is PEN_DOWN_PRESSURE for each point; all three are
    /// -1 when the pen lifts.
    /// </summary>
    public delegate void PacketHandler(object sender, int X, int Y, int P);

    /// <summary>
    /// The signing window that fills the GemView display: the host's view, the device text, the signature box and the buttons.
    /// </summary>
    public class GemViewTopView : Form
    {
        /// <summary>
        /// Mouse events carry no pressure, so every point reports this fixed value.
        /// </summary>
        private const int PEN_DOWN_PRESSURE = 1;
        private const int TEXT_HEIGHT = 30;
        private const int BUTTON_HEIGHT = 40;
        /// <summary>
        /// Used as the margin at the edges and as the spacing between the rows of the signing area.
        /// </summary>
        private const int GAP = 8;

        private readonly PictureBox _hostView = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Panel _signingArea = new Panel { BackColor = Color.White };
        private readonly Label _text = new Label { TextAlign = ContentAlignment.MiddleCenter };
        /// <summary>
        /// The 300x100 size holds only until HyperDrive_SetUpSignatureFieldInfo sets the field's
        /// size; the layout reads its current height.
        /// </summary>
        private readonly PictureBox _sigBox = new PictureBox { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Size = new Size(300, 100) };
        private readonly List<Button> _buttons = new List<Button>();
        private readonly Button _backButton;
        private readonly Button _okButton;
        /// <summary>
        /// Each inner list is one stroke, from pen down to pen up, in box pixels. Strokes begun by
        /// MouseDown start with a point, and DrawStrokes reads points[0] of one-point strokes.
        /// </summary>
        private readonly List<List<Point>> _strokes = new List<List<Point>>();
        private bool _inkEnabled;
        private bool _penDown;
        /// <summary>
        /// Set by HyperDrive_UpdateHost_Focus and cleared for each new field; the blue frame shows
        /// only while ink is also enabled.
        /// </summary>
        private bool _focus;

        public event ButtonClickedHandler ButtonClickedEvent;
        public event PacketHandler Packet;

        /// <param name="createHandle">Creates the window's handle at once, so that calls can be marshalled to its thread before it runs.</param>
        public GemViewTopView(bool createHandle)
        {
            Text = "GemView";
            BackColor = Color.White;
            StartPosition = FormStartPosition.Manual;
            // Set before the handle is created: Mono re-creates it for this, and shows a minimized window when it does.
            ShowInTaskbar = false;

            // HyperDrive_Setup places the buttons left to right in list order, so this order is
            // the on-screen order.
            _backButton = AddButton(ButtonID.BackOut, "Back");
            AddButton(ButtonID.Cancel, "Cancel");
            AddButton(ButtonID.Clear, "Clear");
            _okButton = AddButton(ButtonID.VerifySubmit, "OK");
            AddButton(ButtonID.Close, "Close");
            AddButton(ButtonID.ScrollUp, "Scroll up");
            AddButton(ButtonID.ScrollDown, "Scroll down");

            _sigBox.MouseDown += SigBox_MouseDown;
            _sigBox.MouseMove += SigBox_MouseMove;
            _sigBox.MouseUp += SigBox_MouseUp;
            _sigBox.Paint += (sender, e) => DrawStrokes(e.Graphics, 1, 1);
            _signingArea.Paint += SigningArea_Paint;
            _signingArea.Controls.Add(_text);
            _signingArea.Controls.Add(_sigBox);
            Controls.Add(_hostView);
            Controls.Add(_signingArea);
            // Hides the text, the box and the buttons until a field is activated.
            InkEnabled = false;

            if (createHandle)
            {
                CreateHandle();
            }
        }

        public GemViewDisplayIdleAppearance IdleAppearance { get; set; }

        /// <summary>
        /// Pen input in the signature box; while it is off, the signing area has the idle appearance.
        /// </summary>
        public bool InkEnabled
        {
            get => _inkEnabled;
            set
            {
                _inkEnabled = value;
                // Hides or shows every child of the signing area, the buttons and text included,
                // not just the box.
                foreach (Control control in _signingArea.Controls)
                {
                    control.Visible = value;
                }
                // Repaints the signing area, so the focus frame appears or goes with ink.
                _signingArea.Invalidate();
            }
        }

        public string DisplayText
        {
            get => _text.Text;
            set => _text.Text = value;
        }

        public string HyperDrive_GetVersionInfo()
        {
            return $"{nameof(GemViewTopView)}: {Assembly.GetExecutingAssembly().GetName().Version}";
        }

        /// <summary>
        /// Places the window on the tablet's display and shows it there.
        /// </summary>
        public void HyperDrive_SetDesktopBounds(Rectangle bounds)
        {
            DesktopBounds = bounds;
            Show();
        }

        /// <summary>
        /// Runs on the window's own thread; a minimized window stays hidden, since with no window manager
        /// (as under Xvfb) nothing iconifies it.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => SetVisibleCore(value)));
                return;
            }
            // A request to show a minimized window becomes a hide.
            base.SetVisibleCore(value && WindowState != FormWindowState.Minimized);
        }

        /// <summary>
        /// Lays out the host's view above the signing area: the device text, the signature box and a row of buttons.
        /// </summary>
        public void HyperDrive_Setup()
        {
            Size client = ClientSize;
            // Four gaps: above the text, between text and box, between box and buttons, and below
            // the buttons. With a 75-pixel box this is 30 + 75 + 40 + 32 = 177, so a 480-high
            // client leaves 303 rows for the host view.
            int areaHeight = TEXT_HEIGHT + _sigBox.Height + BUTTON_HEIGHT + 4 * GAP;
            _hostView.Bounds = new Rectangle(0, 0, client.Width, client.Height - areaHeight);
            _signingArea.Bounds = new Rectangle(0, client.Height - areaHeight, client.Width, areaHeight);
            _text.Bounds = new Rectangle(GAP, GAP, client.Width - 2 * GAP, TEXT_HEIGHT);
            // Centred horizontally; a box wider than the client gets a negative x.
            _sigBox.Location = new Point((client.Width - _sigBox.Width) / 2, _text.Bottom + GAP);

            // The client width is split among the buttons with a gap before each and one at the
            // end. For a client 640 wide and 7 buttons: (640 - 8) / 7 - 8 = 90 - 8 = 82, so button
            // i starts at 8 + i * 90.
            int buttonWidth = (client.Width - GAP) / _buttons.Count - GAP;
            for (int i = 0; i < _buttons.Count; i++)
            {
                _buttons[i].Bounds = new Rectangle(GAP + i * (buttonWidth + GAP), _sigBox.Bottom + GAP, buttonWidth, BUTTON_HEIGHT);
            }
        }

        public void HyperDrive_SetUpSignatureFieldInfo(bool previousEnabled, bool nextEnabled, int width, int height)
        {
            _backButton.Enabled = previousEnabled;
            // The label changes with the field, and the tests find this button by its text.
            _okButton.Text = nextEnabled ? "Next" : "OK";
            _sigBox.Size = new Size(width, height);
            _focus = false;
            // Runs the layout again, because the box's new height changes the signing area's
            // height.
            HyperDrive_Setup();
        }

        public void HyperDrive_UpdateButton(bool okEnabled)
        {
            _okButton.Enabled = okEnabled;
        }

        /// <summary>
        /// Shows the window with the given handle, of this process, in the host's view.
        /// </summary>
        public void UpdateHost(int handle)
        {
            // Control.FromHandle gives null for a handle that isn't a control of this process,
            // which clears the host view.
            Control host = Control.FromHandle(new IntPtr(handle));
            ShowScreenArea(host == null ? Rectangle.Empty : host.RectangleToScreen(host.ClientRectangle));
        }

        public void HyperDrive_UpdateLayout(int handle, bool idle)
        {
            OnGuiThread(() =>
            {
                // In idle the whole window is hidden; otherwise the host is captured again before
                // the window is shown.
                if (idle)
                {
                    Hide();
                }
                else
                {
                    UpdateHost(handle);
                    Show();
                }
            });
        }

        public void HyperDrive_UpdateHost_Display(string displayName)
        {
            // First throws InvalidOperationException when no screen has that device name, and
            // Invoke rethrows it to the caller.
            OnGuiThread(() => ShowScreenArea(Screen.AllScreens.First(screen => screen.DeviceName == displayName).Bounds));
        }

        public void HyperDrive_UpdateHost_None()
        {
            OnGuiThread(() => ShowScreenArea(Rectangle.Empty));
        }

        public void HyperDrive_UpdateHost_Focus()
        {
            OnGuiThread(() =>
            {
                _focus = true;
                _signingArea.Invalidate();
            });
        }

        /// <summary>
        /// Raises no Packet; only the strokes and the box's picture are cleared.
        /// </summary>
        public void InkClear()
        {
            _strokes.Clear();
            _sigBox.Invalidate();
        }

        /// <summary>
        /// SIGSTRING: the strokes as text, "width,height" of the box, then each stroke's "x,y" points, strokes split by ';'.
        /// SIGIMAGE: the strokes drawn on white, scaled from the box to width x height, as a base64 PNG.
        /// </summary>
        public string GetSigData(SigDataTypeEnum type, int width, int height)
        {
            // Width and height aren't used for text. Strokes (10,10) (150,60) (290,10) in a 300x75
            // box give "300,75;10,10 150,60 290,10". With no strokes the result is "".
            if (SigDataTypeEnum.SIGSTRING == type)
            {
                if (0 == _strokes.Count)
                {
                    return "";
                }
                var strokes = _strokes.Select(stroke => string.Join(" ", stroke.Select(p => $"{p.X},{p.Y}")));
                return string.Join(";", new[] { $"{_sigBox.Width},{_sigBox.Height}" }.Concat(strokes));
            }

            // With no strokes this gives a plain white PNG. Strokes are scaled by width over box
            // width: a 300x75 box drawn at 600x150 scales both axes by 2.
            using (var image = new Bitmap(width, height))
            using (var png = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.Clear(Color.White);
                    DrawStrokes(g, (float)width / _sigBox.Width, (float)height / _sigBox.Height);
                }
                image.Save(png, ImageFormat.Png);
                return Convert.ToBase64String(png.ToArray());
            }
        }

        /// <summary>
        /// Loads the strokes of a SIGSTRING, scaled to the signature box. The strokes are not encrypted: no key is used.
        /// </summary>
        public void SetSigData(SigDataTypeEnum type, string sigString, string key)
        {
            // The type argument isn't read; the text is always parsed as a SIGSTRING.
            _strokes.Clear();
            if (!string.IsNullOrEmpty(sigString))
            {
                string[] parts = sigString.Split(';');
                // The first part is the size of the box the strokes were taken in. A zero width or
                // height throws DivideByZeroException in the scaling below.
                Point size = ParsePoint(parts[0]);
                foreach (string stroke in parts.Skip(1))
                {
                    // Each point is rescaled with integer division to the current box.
                    // "300,75;10,10 150,60" loaded into a 600x150 box gives (20,20) (300,120).
                    _strokes.Add(stroke.Split(' ').Select(ParsePoint)
                        .Select(p => new Point(p.X * _sigBox.Width / size.X, p.Y * _sigBox.Height / size.Y)).ToList());
                }
            }
            _sigBox.Invalidate();
        }

        private static Point ParsePoint(string text)
        {
            string[] values = text.Split(',');
            // Parts after the second are ignored. A missing part throws IndexOutOfRangeException,
            // and text that isn't a number throws FormatException.
            return new Point(int.Parse(values[0]), int.Parse(values[1]));
        }

        private Button AddButton(ButtonID id, string text)
        {
            var button = new Button { Text = text };
            // The lambda captures this button's id, so each click reports its own button.
            button.Click += (sender, e) => ButtonClickedEvent?.Invoke(this, id);
            _buttons.Add(button);
            _signingArea.Controls.Add(button);
            return button;
        }

        private void OnGuiThread(Action action)
        {
            if (InvokeRequired)
            {
                // Invoke blocks the caller until the action has run on the window's thread, and
                // rethrows the action's exceptions there.
                Invoke(action);
            }
            else
            {
                action();
            }
        }

        private void ShowScreenArea(Rectangle screenArea)
        {
            // The old bitmap is disposed here because PictureBox doesn't dispose an image it was
            // given. The new one stays in use until the next call.
            _hostView.Image?.Dispose();
            _hostView.Image = null;
            if (!screenArea.IsEmpty)
            {
                var image = new Bitmap(screenArea.Width, screenArea.Height);
                using (Graphics g = Graphics.FromImage(image))
                {
                    // Copies whatever is on screen in that rectangle, including any window that
                    // covers the host.
                    g.CopyFromScreen(screenArea.Location, Point.Empty, screenArea.Size);
                }
                _hostView.Image = image;
            }
        }

        private void AddPoint(Point point)
        {
            // Appends to the newest stroke, so a stroke must already have been started, as
            // MouseDown does.
            _strokes.Last().Add(point);
            _sigBox.Invalidate();
            Packet?.Invoke(this, point.X, point.Y, PEN_DOWN_PRESSURE);
        }

        private void SigBox_MouseDown(object sender, MouseEventArgs e)
        {
            // While ink is off, _penDown stays false, so the moves and the release of that press
            // are ignored too.
            if (_inkEnabled)
            {
                _penDown = true;
                _strokes.Add(new List<Point>());
                AddPoint(e.Location);
            }
        }

        private void SigBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_penDown)
            {
                AddPoint(e.Location);
            }
        }

        private void SigBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (_penDown)
            {
                _penDown = false;
                // Marks the end of the stroke, once for each press.
                Packet?.Invoke(this, -1, -1, -1);
            }
        }

        private void SigningArea_Paint(object sender, PaintEventArgs e)
        {
            if (_focus && _inkEnabled)
            {
                using (var pen = new Pen(Color.RoyalBlue, 3))
                {
                    // The frame is drawn 4 pixels outside the box, so it is painted on the signing
                    // area, the box's parent.
                    e.Graphics.DrawRectangle(pen, Rectangle.Inflate(_sigBox.Bounds, 4, 4));
                }
            }
        }

        /// <summary>
        /// The box paints at scale 1; GetSigData passes the ratio of image size to box size.
        /// </summary>
        private void DrawStrokes(Graphics g, float scaleX, float scaleY)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color.Black, 2))
            {
                foreach (List<Point> stroke in _strokes)
                {
                    PointF[] points = stroke.Select(p => new PointF(p.X * scaleX, p.Y * scaleY)).ToArray();
                    if (points.Length > 1)
                    {
                        // DrawLines needs at least two points, so a one-point stroke is drawn as a
                        // 2-pixel dot centred on it instead.
                        g.DrawLines(pen, points);
                    }
                    else
                    {
                        g.FillEllipse(Brushes.Black, points[0].X - 1, points[0].Y - 1, 2, 2);
                    }
                }
            }
        }
    }
}
