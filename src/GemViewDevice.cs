/*
 * Implements the e-signature device interface for a Topaz GemView tablet display by driving a
 * signing form that runs on its own STA thread with a Windows Forms message loop. The host calls
 * Connect, Activate, Deactivate, DoAction and Disconnect; most form work goes through
 * AsyncExecuteInGUIThread, and Connect and Disconnect finish in background tasks. Connection state
 * and the last DeviceException are shared fields, changed through UpdateStateException, which
 * raises StatusChanged and keeps re-raising it until the host accepts it. Pen packets and button
 * clicks from the form become SignatureDataChanged, UserAction and DoAction events, each raised
 * off the calling thread. The expected order is construct, Connect, then Activate and Deactivate
 * around each signature, then Disconnect and Destroy.
 */
using Epic.ESignature.Interfaces;
using log4net;
using Microsoft.Win32;
using SigToolESIDeviceGV;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TopazTabletCapture;

namespace TopazHD
{
    [Description("Supports the EPIC Hyperdrive E-Signature Interface for Topaz tablet displays")]
    public partial class GemViewDevice : IESignatureDevice, IDisposable
    {
        /// <summary>
        /// Set once in the static constructor, after log4net is configured, so every instance logs
        /// through the same logger.
        /// </summary>
        static readonly ILog log;
        /// <summary>
        /// Delay in milliseconds between re-sends of a StatusChanged event that the host did not
        /// accept.
        /// </summary>
        private const int EVENT_RERAISE_INTERVAL = 50;
        /// <summary>
        /// Total time in milliseconds for re-sending StatusChanged; with the 50 ms interval this
        /// allows roughly 100 re-sends after the first attempt.
        /// </summary>
        private const int EVENT_RERAISE_DURATION = 5000;
        private const string PRODUCT_DISPLAY_NAME = "Topaz GemView";

        /// <summary>
        /// Host window handle passed to the form; 0 means none. It is set from a WINDOWHANDLE
        /// DoAction response or a ShowWindow argument, and reset to 0 by the Idle action.
        /// </summary>
        private int _hostViewHandle = 0;
        /// <summary>
        /// Counts pen packets that are not the all -1 packet since the last Activate or Clear; a
        /// count above zero enables the form's submit button.
        /// </summary>
        private int _nPoints = 0;

        /// <summary>
        /// Current signature field layout. It is replaced by Activate and set to null by Deactivate
        /// and by Disconnect when already disconnected; HandlePoint and Activate read its Width and
        /// Height.
        /// </summary>
        private SignatureFieldInfo? _fieldInfo = new SignatureFieldInfo(false, false, 74, 350, "");

        private bool _disposed;
        private readonly object _disposeLock = new object();
        /// <summary>
        /// Serializes StatusChanged delivery so that retry loops from separate state changes never
        /// interleave.
        /// </summary>
        private readonly object _eventRaise = new object();

        private ConnectionState _connectionState;
        private DeviceException _exception;
        /// <summary>
        /// Serializes the state reset in Connect and Disconnect; the background work those methods
        /// start runs after the lock is released.
        /// </summary>
        private readonly object _connection = new object();
        private GemViewDeviceAccess _gvDevice;
        private GemViewDisplay _gvDisplay;

        private Thread _frmThread;
        private GemViewTopView _GVForm;

        public event EventHandler<StatusChangedEventArgs> StatusChangedHandler;
        public event EventHandler<SignatureDataChangedEventArgs> SignatureDataChangedHandler;
        public event EventHandler<UserActionEventArgs> UserActionHandler;
        public event EventHandler<DoActionEventArgs> DoActionHandler;

        /// <summary>
        /// Moves a CONNECTED device to DISCONNECTED with an ERROR only when the signing form is
        /// gone; when the form exists, or the state is anything else, nothing changes.
        /// </summary>
        private void CheckUpdateConnection()
        {
            if (null == _GVForm)
            {
                log.Debug($"No '{typeof(GemViewTopView).FullName}' existed");
                if (ConnectionState.CONNECTED == _connectionState)
                {
                    UpdateStateException(ConnectionState.DISCONNECTED,
                                            new DeviceException(ExceptionClass.ERROR, "No signing window existed."),
                                            true);
                }
            }
        }

        /// <summary>
        /// Reads the form's InkEnabled through AsyncExecuteInGUIThread into a captured local, which
        /// starts as false and is returned after the call.
        /// </summary>
        private bool IsSignatureCaptureEnabled
        {
            get
            {
                bool bEnabled = false;
                AsyncExecuteInGUIThread(() =>
                {
                    bEnabled = _GVForm.InkEnabled;
                });
                return bEnabled;
            }
        }

        /// <summary>
        /// Closes and disposes the signing form on its own thread, blocking the caller on an
        /// AutoResetEvent until the delegate signals it, then drops the reference. A second call
        /// finds the field null and returns at once.
        /// </summary>
        private void DisposeGVForm()
        {
            EventWaitHandle waitHandle = null;

            // Holding the lock makes concurrent disposals run one at a time, so only one of them
            // closes the form.
            lock (_disposeLock)
            {
                if (null == _GVForm)
                {
                    log.Debug($"No '{typeof(GemViewTopView)}' existed");
                    return;
                }
                try
                {
                    waitHandle = new AutoResetEvent(false);

                    log.Debug($"Going to dispose '{_GVForm.GetType()}'");
                    AsyncExecuteInGUIThread(() =>
                    {
                        _GVForm.InkEnabled = false;
                        _GVForm.Close();
                        _GVForm.Dispose();
                        waitHandle.Set();
                    });
                    // Blocks until the form thread has run Close and Dispose, so _GVForm is not
                    // cleared while that delegate still uses it.
                    waitHandle.WaitOne();
                    log.Debug($"The '{_GVForm.GetType()}' disposed");
                }
                finally
                {
                    waitHandle?.Dispose();
                }
                _GVForm = null;
            }
        }

        /// <summary>
        /// Only the first call does work; _disposed is set even when disposing is false, in which
        /// case the form is left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    DisposeGVForm();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Every branch ends in DISCONNECTED with a WARNING. For a CONNECTED device it also hides
        /// the form and calls Disconnect; because the state is already DISCONNECTED by then,
        /// Disconnect only clears the stored exception and the field info, so the warning reaches
        /// listeners through the event but not through later Status reads.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            switch (_connectionState)
            {
                case ConnectionState.CONNECTED:
                    {
                        _GVForm.Hide();
                        UpdateStateException(ConnectionState.DISCONNECTED,
                                                new DeviceException(ExceptionClass.WARNING, "System displays changed."),
                                                true);
                        Disconnect(out var _);
                    }
                    break;
                case ConnectionState.CONNECTING:
                    {
                        UpdateStateException(ConnectionState.DISCONNECTED,
                                                new DeviceException(ExceptionClass.WARNING, "System displays changed."),
                                                true);
                    }
                    break;
                default:
                    {
                        UpdateStateException(ConnectionState.DISCONNECTED,
                                                new DeviceException(ExceptionClass.WARNING, "System displays changed."),
                                                true);
                    }
                    break;
            }
        }

        /// <summary>
        /// Raises UserAction on a thread-pool task, so the caller returns before the host handles
        /// it; the handler's ReturnValue is only logged.
        /// </summary>
        private void RaiseUserAction(UserAction action, SignatureData? data = null)
        {
            Task.Run(() =>
            {
                if (UserActionHandler != null)
                {
                    var args = new UserActionEventArgs(action, data);
                    log.Info($"Event '{args.Data.Action}' sending now.");
                    UserActionHandler?.Invoke(this, args);
                    log.Info($"Event '{args.Data.Action}' event sent; ReturnValue: {args.ReturnValue}.");
                }
            });
        }

        /// <summary>
        /// Maps form buttons to host events. Submit and Clear also update the form before the event
        /// is raised; the other buttons only raise events, and unknown IDs are ignored.
        /// </summary>
        private void FormButtonClickedHandler(Object sender, ButtonID buttonID)
        {
            switch (buttonID)
            {
                case ButtonID.VerifySubmit:
                    {
                        // Turns ink off and disables the submit button so no more strokes reach
                        // the signature once the host is told it was accepted.
                        AsyncExecuteInGUIThread(() =>
                        {
                            _GVForm.InkEnabled = false;
                            _GVForm.HyperDrive_UpdateButton(false);
                        });
                        RaiseUserAction(UserAction.Ok);
                    }
                    break;
                case ButtonID.Clear:
                    {
                        AsyncExecuteInGUIThread(() =>
                        {
                            _GVForm.InkClear();
                            _GVForm.HyperDrive_UpdateButton(false);
                        });
                        RaiseUserAction(UserAction.Clear);
                        // Restarts the packet count so the submit button stays disabled until new
                        // ink arrives after the clear.
                        _nPoints = 0;
                    }
                    break;
                case ButtonID.Cancel:
                    {
                        RaiseUserAction(UserAction.Reject);
                    }
                    break;
                case ButtonID.BackOut:
                    {
                        RaiseUserAction(UserAction.Back);
                    }
                    break;
                case ButtonID.Close:
                    {
                        RaiseUserAction(UserAction.Close);
                    }
                    break;
                case ButtonID.ScrollUp:
                    {
                        RaiseDoActionEvent(DoActionEventNames.SCROLLUP);
                    }
                    break;
                case ButtonID.ScrollDown:
                    {
                        RaiseDoActionEvent(DoActionEventNames.SCROLLDOWN);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A packet with X, Y and P all equal to -1 triggers reading the signature string and an
        /// image sized to the current field, updates the submit button, and raises
        /// SignatureDataChanged; any other packet only increments _nPoints.
        /// </summary>
        private void HandlePoint(object sender, int X, int Y, int P)
        {
            string sigImage;
            string sigString;

            if (-1 == X && -1 == Y && -1 == P)
            {
                sigString = _GVForm.GetSigData(SigDataTypeEnum.SIGSTRING, 0, 0);
                sigImage = _GVForm.GetSigData(SigDataTypeEnum.SIGIMAGE, _fieldInfo.Value.Width, _fieldInfo.Value.Height);

                // The button is enabled only if at least one ordinary packet arrived since the
                // last reset, e.g. _nPoints 0 leaves it disabled.
                _GVForm.HyperDrive_UpdateButton(_nPoints > 0);

                // When either value is empty, nothing is sent to the host, though the button
                // update above has already happened.
                if (String.IsNullOrEmpty(sigString) || String.IsNullOrEmpty(sigImage))
                {
                    log.Error($"Got empty data from SigPlus. SigString: {sigString}; Image: {sigImage}");
                    return;
                }

                // Raises the event on a new thread so the host handler never runs inside the
                // form's packet callback.
                Thread thrd = new Thread(() =>
                {
                    if (SignatureDataChangedHandler != null)
                    {
                        var args = new SignatureDataChangedEventArgs(sigImage, sigString);
                        log.Info("Event SignatureDataChanged sending now.");
                        SignatureDataChangedHandler?.Invoke(this, args);
                        // Only the first 20 characters of the authentication data are logged.
                        log.Info($"Event SignatureDataChanged sent; Authentication: '{new string(args.Data.AuthenticationData.Take(20).ToArray())}...'; ReturnValue: {args.ReturnValue}.");
                    }

                    // After the event, the mouse is moved to the centre of the primary screen,
                    // e.g. (960, 540) on a 1920 by 1080 screen.
                    Thread.Sleep(100);
                    Cursor.Position = new Point(Screen.PrimaryScreen.Bounds.Width / 2, Screen.PrimaryScreen.Bounds.Height / 2);
                    return;
                });
                thrd.Start();
            }
            else
            {
                _nPoints++;
            }
        }

        private void Initialize()
        {

        }

        /// <summary>
        /// Configures log4net from log4net.config, resolved against the process's current
        /// directory, before any instance writes a log entry.
        /// </summary>
        static GemViewDevice()
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo("log4net.config"));
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Creates the signing form on a dedicated STA thread and blocks until it exists, so
        /// _GVForm is set and its handlers are wired when the constructor returns. The form starts
        /// minimized and hidden from the taskbar until Connect shows it.
        /// </summary>
        public GemViewDevice()
        {
            log.Info("->");

            EventWaitHandle hWait = new AutoResetEvent(false);
            try
            {
                _frmThread = new Thread(() =>
                {
                    log.Info("Creating GemViewTopView");
                    _GVForm = new GemViewTopView(true);

                    log.Info("Setting GemViewTopView event handlers");
                    _GVForm.ButtonClickedEvent += FormButtonClickedHandler;
                    _GVForm.Packet += HandlePoint;

                    log.Info("Minimizing GemViewTopView");
                    _GVForm.WindowState = FormWindowState.Minimized;
                    _GVForm.ShowInTaskbar = false;
                    // Signals the constructor before Application.Run, because Run does not return
                    // while the form is open.
                    hWait.Set();

                    log.Info("Running GUI");
                    // Runs the form's message loop on this thread for the form's lifetime; this is
                    // the thread that form calls are marshalled to.
                    Application.Run(_GVForm);
                });

                // Windows Forms needs a single-threaded apartment for its controls and message
                // loop.
                _frmThread.SetApartmentState(ApartmentState.STA);
                _frmThread.Start();
                log.Info("GUI thread started");
                hWait.WaitOne();
                log.Info("GUI ready");
                try
                {
                    // A failure in a host handler here is logged and does not stop construction.
                    DoActionHandler?.Invoke(this, new DoActionEventArgs("Starting", null));
                }
                catch (Exception e)
                {
                    log.Debug($"Exception when raising DoActionHandler event. Msg: {e.Message}");
                }

            }
            catch (Exception e)
            {
                log.Debug($"Exception. Msg: {e.Message}");
            }
            finally
            {
                hWait?.Dispose();
            }
            // Display changes are watched from construction on, whatever the connection state.
            SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            _exception = null;

            log.Info("<-");
        }

        /// <summary>
        /// Builds device info on each read: name from the runtime type, version from the executing
        /// assembly, the model only when a device object exists and reports itself present, and the
        /// form's version info appended when the form exists.
        /// </summary>
        public DeviceInfo Info
        {
            get
            {
                Assembly assm;
                AssemblyName assmName;
                DeviceInfo di;

                assm = Assembly.GetExecutingAssembly();
                assmName = assm.GetName();

                di = new DeviceInfo
                {
                    Name = GetType().Name,
                    DisplayName = PRODUCT_DISPLAY_NAME,
                    VersionInfo = $"{assmName.Name}: {assmName.Version}"
                };
                if ((null != _gvDevice) && _gvDevice.Present)
                {
                    di.ModelInfo = _gvDevice.ProductModelInfo;
                }
                if (null != _GVForm)
                {
                    di.VersionInfo += $"; {_GVForm.HyperDrive_GetVersionInfo()}";
                }
                log.Info($"->/<-{di.Output()}");
                return di;
            }
        }

        /// <summary>
        /// Returns a snapshot of the shared state and exception; later changes do not update it.
        /// </summary>
        public DeviceStatus Status
        {
            get
            {
                var ds = new DeviceStatus(_connectionState, _exception);
                log.Debug($"<-/-> {ds.Output()}");
                return ds;
            }
        }

        /// <summary>
        /// Hides the form on its thread, then disposes, which closes and releases it.
        /// </summary>
        public void Destroy()
        {
            log.Info("->");
            if (null != _GVForm)
            {
                AsyncExecuteInGUIThread(() =>
                {
                    _GVForm.Hide();
                });
            }

            Dispose();
            log.Info("<-");
        }

        /// <summary>
        /// Single place where state and exception change together with notification. With
        /// bExceptionUpdate true the exception is replaced, and null clears it; with false the
        /// exception is kept. An event is queued when a non-null exception is stored or the state
        /// actually changes, e.g. CONNECTED to CONNECTED with a null exception raises nothing.
        /// </summary>
        private void UpdateStateException(ConnectionState? newState,
                                            DeviceException newdeviceException,
                                            bool bExceptionUpdate)
        {
            log.Info("->");

            // Captured only for the debug log at the end.
            var prevStatus = new DeviceStatus(_connectionState, _exception);
            bool isEventCandidate = false;
            if (bExceptionUpdate)
            {
                _exception = newdeviceException;
                if (null != newdeviceException)
                {
                    isEventCandidate = true;
                }
            }
            if (newState.HasValue && (newState.Value != _connectionState))
            {
                _connectionState = newState.Value;
                isEventCandidate = true;
            }

            if (isEventCandidate)
            {
                // The args are built now, so listeners see the state as of this call even if it
                // changes before the task runs.
                var args = new StatusChangedEventArgs(_connectionState, _exception);
                Task.Run(() => {
                    if (StatusChangedHandler != null)
                    {
                        lock (_eventRaise)
                        {
                            var start = Environment.TickCount;

                            log.Info("Event StatusChanged sending now.");
                            StatusChangedHandler?.Invoke(this, args);
                            log.Info($"Event StatusChanged sent; {args.Status.Output()}; ReturnValue: {args.ReturnValue}.");

                            // Keeps re-sending the same args every 50 ms while the handler returns
                            // false, for up to 5000 ms; Math.Abs keeps the elapsed time
                            // non-negative if TickCount wraps between the two readings.
                            while (!args.ReturnValue && Math.Abs(Environment.TickCount - start) <= EVENT_RERAISE_DURATION)
                            {
                                Thread.Sleep(EVENT_RERAISE_INTERVAL);
                                log.Info("Event StatusChanged sending now.");
                                StatusChangedHandler?.Invoke(this, args);
                                log.Info($"Event StatusChanged sent; {args.Status.Output()}; ReturnValue: {args.ReturnValue}.");
                            }
                        }
                    }
                });
            }
            log.Debug($"Prev: {prevStatus.Output()}; Current: {new DeviceStatus(_connectionState, _exception).Output()}; ExceptUpdateFlag: {bExceptionUpdate}");
            log.Info("<-");
        }

        /// <summary>
        /// Raises DoAction synchronously; nothing happens when no listener is attached.
        /// WINDOWHANDLE reads a base-10 handle from the response, e.g. "1234" sets _hostViewHandle
        /// to 1234; the scroll actions only report the handler's result; other names are ignored.
        /// </summary>
        private void RaiseDoActionEvent(DoActionEventNames actionName)
        {
            if (DoActionHandler == null)
            {
                log.Debug("No DoAction event listener");
                return;
            }

            switch (actionName)
            {
                case DoActionEventNames.WINDOWHANDLE:
                    {
                        var args = new DoActionEventArgs(new DoAction(DoActionEventNames.WINDOWHANDLE.ToString(), new List<string>()));
                        log.Info($"Event '{args.Action.ActionName}' sending now.");
                        DoActionHandler?.Invoke(this, args);
                        // The handle is replaced only when the handler accepted the action and
                        // returned a non-empty response; otherwise the previous handle stays.
                        if (args.ReturnValue && !string.IsNullOrEmpty(args.ActionResponse))
                        {
                            _hostViewHandle = Convert.ToInt32(args.ActionResponse, 10);
                            log.Info($"Event '{args.Action.ActionName}' succeed; The host window handle has been updated to '{_hostViewHandle}'.");
                        }
                        else
                        {
                            log.Info($"Event '{args.Action.ActionName}' failed;  ReturnValue: {args.ReturnValue}; Response: '{args.ActionResponse}'.");
                        }
                        break;
                    }
                case DoActionEventNames.SCROLLUP:
                case DoActionEventNames.SCROLLDOWN:
                    {
                        var args = new DoActionEventArgs(new DoAction(actionName.ToString(), new List<string>()));
                        log.Info($"Event '{args.Action.ActionName}' sending now.");
                        DoActionHandler?.Invoke(this, args);
                        log.Info($"Event '{args.Action.ActionName}' has been sent out; ReturnValue: {args.ReturnValue}");
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Sets CONNECTING, clears the exception and returns that status at once; the outcome comes
        /// later through StatusChanged. The background task rebuilds the device and display
        /// objects, asks the host for its window handle when the device is present, and configures
        /// the form on its thread.
        /// </summary>
        public void Connect(out DeviceStatus deviceStatus)
        {
            log.Info("->");

            lock (_connection)
            {
                // Set directly, without UpdateStateException, so no StatusChanged is raised for
                // CONNECTING.
                _connectionState = ConnectionState.CONNECTING;
                _exception = null;

                deviceStatus = new DeviceStatus(_connectionState, _exception);

                Task.Run(() =>
                {
                    // The device and display objects are rebuilt on every connect so detection and
                    // display bounds are read fresh.
                    _gvDevice?.Dispose();
                    _gvDevice = new GemViewDeviceAccess();

                    _gvDisplay?.Dispose();
                    _gvDisplay = new GemViewDisplay();

                    if (_gvDevice.Present)
                    {
                        RaiseDoActionEvent(DoActionEventNames.WINDOWHANDLE);
                        log.Debug("Going to initialize the full-size window and show it onto GemView display.");

                        // The form setup must finish within 10 seconds; a timeout ends in
                        // DISCONNECTED with a WARNING.
                        if (AsyncExecuteInGUIThread(() =>
                        {
                            _GVForm.Show();
                            _GVForm.WindowState = FormWindowState.Normal;
                            _GVForm.FormBorderStyle = FormBorderStyle.None;
                            _GVForm.HyperDrive_SetDesktopBounds(_gvDisplay.Bounds);
                            _GVForm.IdleAppearance = GemViewDisplayIdleAppearance.BLANKWHITE;
                            _GVForm.InkEnabled = false;
                            _GVForm.UpdateHost(_hostViewHandle);
                            _GVForm.HyperDrive_Setup();

                            // Locking minimum and maximum size to the display bounds keeps the
                            // maximized form matched to the tablet's screen.
                            _GVForm.WindowState = FormWindowState.Maximized;
                            _GVForm.MinimumSize = _gvDisplay.Bounds.Size;
                            _GVForm.MaximumSize = _gvDisplay.Bounds.Size;
                            _GVForm.TopMost = true;
                        }).Wait(10000))
                        {
                            // An exception recorded while setup ran, for example by a display
                            // change, turns a finished setup into DISCONNECTED with a WARNING
                            // instead of CONNECTED.
                            if (null == _exception)
                            {
                                UpdateStateException(ConnectionState.CONNECTED, null, true);

                            }
                            else
                            {
                                _GVForm.Show();
                                UpdateStateException(ConnectionState.DISCONNECTED,
                                                        new DeviceException(ExceptionClass.WARNING, "Failed to show the Signature Form."),
                                                        true);
                            }
                            return;
                        }

                        UpdateStateException(ConnectionState.DISCONNECTED,
                                                    new DeviceException(ExceptionClass.WARNING, "Failed to show the Signature Form."),
                                                    true);
                    }
                    else
                    {
                        // No device detected is reported as an ERROR, a higher class than the
                        // other connect failures.
                        UpdateStateException(ConnectionState.DISCONNECTED,
                                                new DeviceException(ExceptionClass.ERROR, "Couldn't detect the device."),
                                                true);
                    }
                });
            }
            log.Info("<- DeviceStatus: " + deviceStatus.Output());
        }

        /// <summary>
        /// Clears the exception first. Without a form it sets DISCONNECTED and keeps the cleared
        /// exception. When already DISCONNECTING or DISCONNECTED it only drops the field info.
        /// Otherwise it sets DISCONNECTING and hides the form in a background task, and the
        /// returned status shows the state at return, usually DISCONNECTING.
        /// </summary>
        public void Disconnect(out DeviceStatus deviceStatus)
        {
            log.Info("->");

            lock (_connection)
            {
                _exception = null;
                deviceStatus = new DeviceStatus(_connectionState, _exception);

                if (null == _GVForm)
                {
                    // bExceptionUpdate is false, so the exception stays null as set above and only
                    // a state change can raise an event.
                    UpdateStateException(ConnectionState.DISCONNECTED, null, false);
                    deviceStatus = new DeviceStatus(_connectionState, _exception);                    
                }
                else
                {
                    if ((deviceStatus.ConnectionState == ConnectionState.DISCONNECTING) ||
                        (deviceStatus.ConnectionState == ConnectionState.DISCONNECTED))
                    {
                        _fieldInfo = null;                        
                    }
                    else
                    {
                        UpdateStateException(ConnectionState.DISCONNECTING, null, true);
                        Task.Run(() =>
                        {
                            if (null != _GVForm)
                            {
                                // The hide must finish within 10 seconds; otherwise the state
                                // stays DISCONNECTING and a WARNING is recorded, since the null
                                // state leaves the connection state unchanged.
                                if (AsyncExecuteInGUIThread(() =>
                                {
                                    _GVForm.Hide();
                                }).Wait(10000))
                                {
                                    UpdateStateException(ConnectionState.DISCONNECTED, null, true);
                                    return;
                                }

                                UpdateStateException(null,
                                                        new DeviceException(ExceptionClass.WARNING, "Failed to disconnect."),
                                                        true);
                            }
                        });
                    }
                    deviceStatus = new DeviceStatus(_connectionState, _exception);
                }
            }
            log.Info("<- DeviceStatus: " + deviceStatus.Output());
        }

        /// <summary>
        /// Refuses to activate unless the form exists, the state is CONNECTED and any stored
        /// exception is below WARNING; a refusal returns false after CheckUpdateConnection.
        /// Otherwise it stores the field info, shows the form if hidden, applies the field layout,
        /// clears and enables ink, and disables submit.
        /// </summary>
        public bool Activate(SignatureFieldInfo signatureFieldInfo, out DeviceStatus deviceStatus)
        {
            log.Info("-> FieldInfo: " + signatureFieldInfo.Output());
            bool retval = false;
            DeviceStatus prev = new DeviceStatus(_connectionState, _exception);

            if ((null == _GVForm) || (ConnectionState.CONNECTED != prev.ConnectionState) ||
                ((null != prev.DeviceException) && (ExceptionClass.WARNING <= prev.DeviceException.ExceptionClass)))
            {
                CheckUpdateConnection();
                deviceStatus = new DeviceStatus(_connectionState, _exception);
            }
            else
            {
                _fieldInfo = signatureFieldInfo;

                AsyncExecuteInGUIThread(() =>
                {
                    if (!_GVForm.Visible)
                    {
                        _GVForm.Show();
                    }
                    if (_fieldInfo.HasValue)
                    {
                        // The form receives half the field size, e.g. a field 700 wide and 200
                        // high gives 350 and 100.
                        _GVForm.HyperDrive_SetUpSignatureFieldInfo(_fieldInfo.Value.PreviousEnabled,
                                                                        _fieldInfo.Value.NextEnabled,
                                                                        _fieldInfo.Value.Width / 2,
                                                                        _fieldInfo.Value.Height / 2);
                        _GVForm.DisplayText = _fieldInfo.Value.DeviceText;
                        _GVForm.InkClear();
                        _GVForm.InkEnabled = true;
                        _GVForm.HyperDrive_UpdateButton(false);
                    }
                });
                deviceStatus = new DeviceStatus(_connectionState, _exception);
                // True only when the status after the call compares equal, by DeviceStatus's ==
                // operator, to the status captured at entry.
                retval = prev == deviceStatus;
                // Resets the packet count for the new signature so submit stays disabled until ink
                // arrives.
                _nPoints = 0;

            }
            log.Info("<- DeviceStatus: " + deviceStatus.Output());
            return retval;
        }

        /// <summary>
        /// Always drops the field info and turns ink off when the form exists, even when the device
        /// is not connected. The result uses the same CONNECTED and below-WARNING test as Activate
        /// and compares the status before and after.
        /// </summary>
        public bool Deactivate(out DeviceStatus deviceStatus)
        {
            log.Info("->");
            bool retval = false;
            DeviceStatus prev = new DeviceStatus(_connectionState, _exception);

            _fieldInfo = null;
            if (null != _GVForm)
            {
                AsyncExecuteInGUIThread(() =>
                {
                    _GVForm.InkEnabled = false;
                });
            }

            if ((null == _GVForm) || (ConnectionState.CONNECTED != prev.ConnectionState) ||
                ((null != prev.DeviceException) && (ExceptionClass.WARNING <= prev.DeviceException.ExceptionClass)))
            {
                CheckUpdateConnection();
                deviceStatus = new DeviceStatus(_connectionState, _exception);
                retval = false;
            }
            else
            {
                deviceStatus = new DeviceStatus(_connectionState, _exception);
                retval = deviceStatus == prev;
            }

            log.Info("<- DeviceStatus: " + deviceStatus.Output());
            return retval;
        }

        /// <summary>
        /// Parses the action name case-insensitively into DoActionNames. An unknown name, a missing
        /// argument or a form failure is caught and logged, leaving the result false; the current
        /// status is always returned. A name that parses but matches no case also returns false.
        /// </summary>
        public bool DoAction(DoAction action, out DeviceStatus deviceStatus)
        {
            log.Debug("-> DoAction: " + action.Output());
            bool retval = false;
            try
            {
                switch ((DoActionNames)Enum.Parse(typeof(DoActionNames), action.ActionName, true))
                {
                    case DoActionNames.ShowDisplay:
                        {
                            _GVForm.HyperDrive_UpdateHost_Display(action.ActionArguments[0]);
                            retval = true;
                        }
                        break;
                    case DoActionNames.ShowWindow:
                        {
                            try
                            {
                                // A new handle is read only when the first argument is present and
                                // not blank; a parse failure is ignored, so the previous handle is
                                // used for the layout update.
                                if (!((action.ActionArguments == null) || (string.IsNullOrWhiteSpace(action.ActionArguments[0]))))
                                {
                                    _hostViewHandle = Convert.ToInt32(action.ActionArguments[0], 10);
                                    log.Info($"The host window handle has been updated to  '{_hostViewHandle}' via DoAction(...) method.");
                                }
                            }
                            catch (Exception)
                            {
                            }
                            _GVForm.HyperDrive_UpdateLayout(_hostViewHandle, false);
                            retval = true;
                        }
                        break;
                    case DoActionNames.ShowNone:
                        {
                            _GVForm.HyperDrive_UpdateHost_None();
                            retval = true;
                        }
                        break;
                    case DoActionNames.Focus:
                        {
                            // Focus is applied and reported as done only while ink is enabled,
                            // i.e. while a signature is being collected.
                            if (_GVForm.InkEnabled)
                            {
                                _GVForm.HyperDrive_UpdateHost_Focus();
                                retval = true;
                            }
                        }
                        break;
                    case DoActionNames.Idle:
                        {
                            // Going idle forgets the host handle, so a later layout update needs a
                            // new handle from ShowWindow or WINDOWHANDLE.
                            _hostViewHandle = 0;
                            _GVForm.HyperDrive_UpdateLayout(_hostViewHandle, true);
                            retval = true;
                        }
                        break;
                    case DoActionNames.IsIdle:
                        {
                            // Reports idle when the form is not visible.
                            retval = !_GVForm.Visible;
                        }
                        break;
                }
            }
            catch (Exception exp)
            {
                log.Debug($"Exception when to process '{action.ActionName}'. Exc Msg: {exp.Message}");
            }

            deviceStatus = new DeviceStatus(_connectionState, _exception);
            log.Debug("<- DeviceStatus: " + deviceStatus.Output());
            return retval;
        }

        /// <summary>
        /// Renders stored signature data to an image through the form, with Invoke running the work
        /// on the form's thread and returning when it is done. If the form is still minimized, as
        /// it is before the first successful Connect, it is sized to the GemView display and hidden
        /// first; if no device is found the result stays empty. A null form also gives an empty
        /// string.
        /// </summary>
        public string ReconstructImage(ReconstructionData reconstructionData, out DeviceStatus deviceStatus)
        {
            log.Info("->");

            bool bGemViewDisplayReady = true;
            string strImage = "";
            // The status is captured before the work, so it does not reflect any change made
            // during reconstruction.
            deviceStatus = new DeviceStatus(_connectionState, _exception);
            _GVForm?.Invoke(new MethodInvoker(delegate {
                if (_GVForm.WindowState == FormWindowState.Minimized)
                {
                    bGemViewDisplayReady = false;
                    _gvDevice?.Dispose();
                    _gvDevice = new GemViewDeviceAccess();

                    _gvDisplay?.Dispose();
                    _gvDisplay = new GemViewDisplay();
                    if (_gvDevice.Present)
                    {
                        _GVForm.WindowState = FormWindowState.Normal;
                        _GVForm.DesktopBounds = _gvDisplay.Bounds;
                        _GVForm.FormBorderStyle = FormBorderStyle.None;

                        _GVForm.WindowState = FormWindowState.Maximized;
                        // The form's size after maximizing becomes both minimum and maximum,
                        // locking it to the display.
                        _GVForm.MinimumSize = _GVForm.Size;
                        _GVForm.MaximumSize = _GVForm.Size;
                        _GVForm.TopMost = true;
                        _GVForm.Hide();
                        bGemViewDisplayReady = true;
                    }
                    else
                    {
                        log.Error($"Couldn't process the image reconstruct due to the GemView Device is not there.");
                    }
                }
                if (bGemViewDisplayReady)
                {
                    // As in Activate, the form gets half the requested size, while the image below
                    // is requested at the full width and height.
                    _GVForm.HyperDrive_SetUpSignatureFieldInfo(false,
                                                            false,
                                                            reconstructionData.Width / 2,
                                                            reconstructionData.Height / 2);
                    _GVForm.InkClear();
                    // Ink is disabled so pen input cannot change the signature while it is loaded
                    // and rendered.
                    _GVForm.InkEnabled = false;
                    _GVForm.SetSigData(SigDataTypeEnum.SIGSTRING, reconstructionData.AuthenticationData, "");
                    strImage = _GVForm.GetSigData(SigDataTypeEnum.SIGIMAGE, reconstructionData.Width, reconstructionData.Height);
                }
            }));
            log.Info("<- DeviceStatus: " + deviceStatus.Output());
            return strImage;
        }
    }
}
