/*
 * xUnit tests that call a GemViewDevice as the host would and record every event it raises as a
 * string in _events. The environment variables set here feed the GemView stub: a model name and a
 * 640x480 display at (640,0). Private fields of the device and its window are reached by
 * reflection. Through them the tests press buttons and feed pen input on the window's own thread.
 * Events arrive from other threads, so WaitFor polls for them. xUnit builds a new instance for
 * each test, and Dispose destroys that test's device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Epic.ESignature.Interfaces;
using TopazTabletCapture;
using Xunit;

namespace TopazHD.Tests
{
    /// <summary>
    /// The plug-in's jobs, called as the host calls them; the tablet's pen and buttons act through the signing window's own events.
    /// </summary>
    public class GemViewDeviceTests : IDisposable
    {
        private const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly GemViewDevice _device;
        /// <summary>
        /// Concurrent because the handlers run on the device's threads while the test thread reads.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();
        /// <summary>
        /// How many status events to refuse before accepting; zero accepts the first.
        /// </summary>
        private int _statusRefusals;
        private SignatureData _signature;

        public GemViewDeviceTests()
        {
            // Set again for every test, because some tests clear GEMVIEW_MODEL for the whole
            // process.
            Environment.SetEnvironmentVariable("GEMVIEW_MODEL", "GemView 10");
            Environment.SetEnvironmentVariable("GEMVIEW_BOUNDS", "640,0,640,480");
            _device = new GemViewDevice();
            _device.StatusChangedHandler += (sender, e) =>
            {
                var exception = e.Status.DeviceException;
                // For example "Status DISCONNECTED ERROR Couldn't detect the device."
                _events.Enqueue($"Status {e.Status.ConnectionState}" + (exception == null ? "" : $" {exception.ExceptionClass} {exception.Message}"));
                // Interlocked because the handler runs on another thread. Starting from 3, the
                // count goes to 2, 1, 0 (refused) and then to -1, so the fourth event is accepted,
                // and so is every later one.
                e.ReturnValue = Interlocked.Decrement(ref _statusRefusals) < 0;
            };
            _device.DoActionHandler += (sender, e) => _events.Enqueue($"DoAction {e.Action.ActionName}");
            _device.UserActionHandler += (sender, e) => _events.Enqueue($"UserAction {e.Data.Action}");
            _device.SignatureDataChangedHandler += (sender, e) =>
            {
                _signature = e.Data;
                _events.Enqueue("Signature");
            };
        }

        public void Dispose()
        {
            _device.Destroy();
        }

        /// <summary>
        /// The device's private window; null once Destroy has run.
        /// </summary>
        private GemViewTopView Form => (GemViewTopView)typeof(GemViewDevice).GetField("_GVForm", PRIVATE).GetValue(_device);

        private T Child<T>(string field) => (T)typeof(GemViewTopView).GetField(field, PRIVATE).GetValue(Form);

        /// <summary>
        /// Runs func on the window's thread and waits for its result, since the window lives on a
        /// thread of its own.
        /// </summary>
        private T OnGui<T>(Func<T> func) => (T)Form.Invoke(func);

        private void WaitFor(string expected)
        {
            // Polls at most 200 times, 50 ms apart, so a missing event fails after about 10
            // seconds.
            for (int i = 0; i < 200 && !_events.Contains(expected); i++)
            {
                Thread.Sleep(50);
            }
            Assert.Contains(expected, _events);
        }

        private void Connect()
        {
            _device.Connect(out var status);
            // Connect returns CONNECTING at once; CONNECTED arrives later as an event.
            Assert.Equal(ConnectionState.CONNECTING, status.ConnectionState);
            WaitFor("Status CONNECTED");
        }

        private void Activate()
        {
            // A 600x150 field with Back enabled and Next off, so the window's button reads "OK".
            Assert.True(_device.Activate(new SignatureFieldInfo(true, false, 600, 150, "Please sign here"), out var status));
            Assert.Equal(ConnectionState.CONNECTED, status.ConnectionState);
        }

        /// <summary>
        /// Calls the box's protected OnMouseDown, OnMouseMove and OnMouseUp, so its mouse events
        /// fire as they would for a real pen. All of it runs in one call on the window's thread.
        /// The true result only gives OnGui a value to return.
        /// </summary>
        private void Draw(params Point[] points)
        {
            var box = Child<Control>("_sigBox");
            OnGui(() =>
            {
                Pen(box, "OnMouseDown", points[0]);
                foreach (Point point in points.Skip(1))
                {
                    Pen(box, "OnMouseMove", point);
                }
                Pen(box, "OnMouseUp", points.Last());
                return true;
            });
        }

        private static void Pen(Control box, string method, Point point)
        {
            typeof(Control).GetMethod(method, PRIVATE).Invoke(box, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });
        }

        private void Press(string buttonText)
        {
            // Found by its text; Single throws when no button or several buttons have that label.
            var button = Child<Panel>("_signingArea").Controls.OfType<Button>().Single(b => b.Text == buttonText);
            OnGui(() =>
            {
                button.PerformClick();
                return true;
            });
        }

        /// <summary>
        /// The strokes drawn by the tests, (10,10) (150,60) (290,10) in the 300x75 box, scaled to the image.
        /// </summary>
        private static void AssertStrokes(string base64Png, Size size)
        {
            // The V from (10,10) through (150,60) to (290,10) crosses the middle column only at
            // its lowest point. In a 600x150 image, pixel (300,20) stays white, while (300,120)
            // lies on the vertex at (300,120).
            using (var image = new Bitmap(new MemoryStream(Convert.FromBase64String(base64Png))))
            {
                Assert.Equal(size, image.Size);
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(size.Width / 2, size.Height * 2 / 15).ToArgb());
                Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(size.Width / 2, size.Height * 4 / 5).ToArgb());
            }
        }

        private bool DoAction(string name, params string[] arguments)
        {
            // With no arguments the action gets null rather than an empty list.
            return _device.DoAction(new DoAction(name, arguments.Length > 0 ? arguments.ToList() : null), out var _);
        }

        [Fact]
        public void Create_RunsTheHiddenWindowOnItsOwnGuiThreadAndLogs()
        {
            // True shows the window runs on a thread other than the test's.
            Assert.True(Form.InvokeRequired);
            Assert.False(OnGui(() => Form.Visible));
            Assert.Equal(ConnectionState.DISCONNECTED, _device.Status.ConnectionState);
            // FileShare.ReadWrite lets the log be read while the plug-in still holds it open for
            // writing.
            using (var log = new StreamReader(new FileStream("TopazHD.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains("GUI ready", log.ReadToEnd());
            }
        }

        [Fact]
        public void Info_NamesTheDeviceAndTheAttachedModel()
        {
            Connect();
            DeviceInfo info = _device.Info;
            Assert.Equal("GemViewDevice", info.Name);
            Assert.Equal("Topaz GemView", info.DisplayName);
            Assert.StartsWith("TopazHD: ", info.VersionInfo);
            Assert.Contains("; GemViewTopView: ", info.VersionInfo);
            Assert.Equal("GemView 10", info.ModelInfo);
        }

        [Fact]
        public void Connect_AsksForTheHostWindowAndShowsTheSigningWindowOnTheTablet()
        {
            Connect();
            // Exact equality also proves the window-handle request comes first and that no other
            // events were raised.
            Assert.Equal(new[] { "DoAction WINDOWHANDLE", "Status CONNECTED" }, _events);
            Assert.True(OnGui(() => Form.Visible));
            // The bounds given in GEMVIEW_BOUNDS.
            Assert.Equal(new Rectangle(640, 0, 640, 480), OnGui(() => Form.Bounds));
            Assert.Equal(ConnectionState.CONNECTED, _device.Status.ConnectionState);
        }

        [Fact]
        public void Connect_ReraisesTheStatusUntilTheHostAccepts()
        {
            _statusRefusals = 3;
            Connect();
            // Gives time for any extra re-raised events to show up before counting: three refusals
            // and one acceptance make 4.
            Thread.Sleep(500);
            Assert.Equal(4, _events.Count(e => e == "Status CONNECTED"));
        }

        [Fact]
        public void Connect_WithoutTablet_IsAnError()
        {
            // An empty model makes the stub report no tablet.
            Environment.SetEnvironmentVariable("GEMVIEW_MODEL", "");
            _device.Connect(out var _);
            WaitFor("Status DISCONNECTED ERROR Couldn't detect the device.");
            Assert.Equal(ExceptionClass.ERROR, _device.Status.DeviceException.ExceptionClass);
            Assert.Null(_device.Info.ModelInfo);
        }

        [Fact]
        public void Disconnect_HidesTheSigningWindow()
        {
            Connect();
            _device.Disconnect(out var _);
            WaitFor("Status DISCONNECTING");
            WaitFor("Status DISCONNECTED");
            Assert.False(OnGui(() => Form.Visible));
        }

        [Fact]
        public void Activate_ShowsTheFieldAndEnablesInk()
        {
            Connect();
            Activate();
            Assert.True(OnGui(() => Form.InkEnabled));
            Assert.Equal("Please sign here", OnGui(() => Form.DisplayText));
            // The 600x150 field appears as a 300x75 box.
            Assert.Equal(new Size(300, 75), OnGui(() => Child<Control>("_sigBox").Size));
        }

        [Fact]
        public void ActivateAndDeactivate_WhenNotConnected_ReturnFalse()
        {
            Assert.False(_device.Activate(new SignatureFieldInfo(false, false, 600, 150, ""), out var status));
            Assert.Equal(ConnectionState.DISCONNECTED, status.ConnectionState);
            Assert.False(_device.Deactivate(out status));
            Assert.False(OnGui(() => Form.InkEnabled));
        }

        [Fact]
        public void Signing_SendsTheImageAndAuthenticationDataAndEnablesOk()
        {
            Connect();
            Activate();
            Draw(new Point(10, 10), new Point(150, 60), new Point(290, 10));
            WaitFor("Signature");
            Assert.NotEmpty(_signature.AuthenticationData);
            // The image comes at the field's size, not the box's.
            AssertStrokes(_signature.Image, new Size(600, 150));
            Assert.True(OnGui(() => Child<Button>("_okButton").Enabled));
        }

        [Fact]
        public void Buttons_RaiseTheirUserActionsAndScrollEvents()
        {
            Connect();
            Activate();
            foreach (string button in new[] { "Scroll up", "Scroll down", "Back", "Cancel", "Close" })
            {
                Press(button);
            }
            Draw(new Point(10, 10), new Point(50, 50));
            WaitFor("Signature");
            Press("Clear");
            // Clear empties the strokes; the 0 sizes don't matter for SIGSTRING.
            Assert.Equal("", OnGui(() => Form.GetSigData(SigToolESIDeviceGV.SigDataTypeEnum.SIGSTRING, 0, 0)));
            Draw(new Point(10, 10), new Point(50, 50));
            Press("OK");
            Assert.False(OnGui(() => Form.InkEnabled));
            WaitFor("UserAction Ok");
            // These come from other threads, so only their presence is checked, not their order.
            // The Cancel button maps to Reject.
            foreach (string expected in new[] { "DoAction SCROLLUP", "DoAction SCROLLDOWN", "UserAction Back", "UserAction Reject", "UserAction Close", "UserAction Clear" })
            {
                WaitFor(expected);
            }
        }

        [Fact]
        public void Deactivate_StopsInk()
        {
            Connect();
            Activate();
            Assert.True(_device.Deactivate(out var _));
            Assert.False(OnGui(() => Form.InkEnabled));
        }

        [Fact]
        public void DoAction_ShowsTheHostViewFocusAndIdle()
        {
            Connect();
            Activate();
            var hostView = Child<PictureBox>("_hostView");
            var host = new Form();
            // A window of this process, so the handle can be resolved and captured.
            Assert.True(DoAction("ShowWindow", host.Handle.ToInt32().ToString()));
            Assert.NotNull(OnGui(() => hostView.Image));
            Assert.True(DoAction("ShowNone"));
            Assert.Null(OnGui(() => hostView.Image));
            Assert.True(DoAction("ShowDisplay", Screen.PrimaryScreen.DeviceName));
            Assert.NotNull(OnGui(() => hostView.Image));
            // No screen has this name, so the action fails.
            Assert.False(DoAction("ShowDisplay", "no such display"));
            Assert.True(DoAction("Focus"));
            Assert.True(DoAction("Idle"));
            Assert.True(DoAction("IsIdle"));
            // With no handle, the view leaves idle, so IsIdle then returns false.
            Assert.True(DoAction("ShowWindow"));
            Assert.False(DoAction("IsIdle"));
            Assert.False(DoAction("Unknown"));
            host.Dispose();
        }

        [Fact]
        public void ReconstructImage_RedrawsTheStoredSignature()
        {
            // Stroke text as GetSigData writes it. With no tablet the reconstruction returns "".
            var data = new ReconstructionData { AuthenticationData = "300,75;10,10 150,60", Width = 600, Height = 150 };
            Environment.SetEnvironmentVariable("GEMVIEW_MODEL", "");
            Assert.Equal("", _device.ReconstructImage(data, out var _));

            Environment.SetEnvironmentVariable("GEMVIEW_MODEL", "GemView 10");
            Connect();
            Activate();
            Draw(new Point(10, 10), new Point(150, 60), new Point(290, 10));
            WaitFor("Signature");
            data.AuthenticationData = _signature.AuthenticationData;
            // At the signing size, the reconstruction matches the sent PNG exactly.
            Assert.Equal(_signature.Image, _device.ReconstructImage(data, out var _));
            // Doubled size, so AssertStrokes checks the scaling at 1200x300.
            data.Width = 1200;
            data.Height = 300;
            AssertStrokes(_device.ReconstructImage(data, out var _), new Size(1200, 300));
        }

        [Fact]
        public void DisplayChange_DisconnectsWithAWarning()
        {
            Connect();
            // Mono never raises SystemEvents.DisplaySettingsChanged: call the plug-in's handler as the system would.
            typeof(GemViewDevice).GetMethod("SystemEvents_DisplaySettingsChanged", PRIVATE).Invoke(_device, new object[] { null, EventArgs.Empty });
            WaitFor("Status DISCONNECTED WARNING System displays changed.");
            Assert.False(OnGui(() => Form.Visible));
        }

        [Fact]
        public void Destroy_ClosesAndDisposesTheWindow()
        {
            Connect();
            GemViewTopView form = Form;
            _device.Destroy();
            Assert.True(form.IsDisposed);
            // After Destroy the device no longer holds the window.
            Assert.Null(Form);
        }
    }
}
