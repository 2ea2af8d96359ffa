/*
 * Runs a window that acts as a PIN keypad for a USB drawer controller: it connects through
 * DrawerDriverWrapper, reads the firmware version and row status, checks PINs, and asks the
 * controller to unlock drawer rows. Button commands and keyboard digits both go into KeypadInput,
 * whose effect depends on the current KeypadMode. SetKeypadMode is the only method that assigns
 * that mode; it also stops the input timers, chooses the enabled buttons and sets the status text.
 * Controller events arrive on worker threads and are passed to the window's Dispatcher before they
 * touch the UI. Device arrival and removal messages reconnect or disconnect, and a WMI scan then
 * decides whether to show the legacy-controller message.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Windows.Media;
using DrawerDriverWrapper;
using System.Management;

namespace StyleViewKeypad
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ConstantAspectRatioWindow
    {
        /// <summary>
        /// Created here but only made visible while the window is minimized; clicking it restores
        /// the window through RestoreFromTray.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon = new System.Windows.Forms.NotifyIcon();


        #region Sensor Variables

        private AboutBox _about;
        /// <summary>
        /// Created once in the constructor and subscribed to before the first Connect, so events
        /// from the initial connection are not missed.
        /// </summary>
        private DrawerDriverWrapper.DrawerDriverWrapper _driver;
        /// <summary>
        /// Cached by GetFirmwareVersion during Connect. It decides whether PINs are checked by the
        /// controller (4 and up) or in software, and whether the unlock mode and pharmacy PIN can
        /// be read (3 and up).
        /// </summary>
        private int _firmware_version;
        /// <summary>
        /// Replaced as a whole by each GetDrawerRowStatus call. Position in the list is the row
        /// number minus one, so the entry at index 0 is row 1.
        /// </summary>
        private List<DrawerDriverWrapper.RowStatus> _row_status_list = new List<DrawerDriverWrapper.RowStatus>();
        /// <summary>
        /// Number of rows whose rowInstalled flag is set, not the length of the list. SelectRow
        /// enables keypad buttons 1 through this count.
        /// </summary>
        private int _row_count;

        #endregion


        #region Keypad State

        /// <summary>
        /// Restarted on every digit, so the PIN entry fails after 5 seconds without a key press.
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why the handlers go
        /// through the Dispatcher.
        /// </summary>
        private System.Timers.Timer _pinEntryTimer = new System.Timers.Timer(5000) { Enabled = false };
        /// <summary>
        /// Started on entering SelectRow. It fails the selection if no row button is pressed within
        /// 5 seconds.
        /// </summary>
        private System.Timers.Timer _rowSelectTimer = new System.Timers.Timer(5000) { Enabled = false };
        /// <summary>
        /// Digits entered so far, each 1–6. Enter (0) is never stored; it triggers SubmitPin
        /// instead.
        /// </summary>
        private List<int> _pin = new List<int>();


        /// <summary>
        /// Transition is set while a failure or low-battery blink plays. No input case handles it,
        /// so key presses are ignored until the animation thread restores the target mode.
        /// </summary>
        private KeypadMode _keypadMode;
        /// <summary>
        /// Index equals the command parameter: 0 is Enter and 1–6 are the digit keys, which also
        /// stand for drawer rows 1–6 when LEDs are lit.
        /// </summary>
        private Button[] _keypadButtons;
        private enum ButtonState { Transparent, Green, Red }
        private enum KeypadMode
        {
            Transition,
            LegacyController,
            Disconnected,
            NoDrawerRows,
            ConfigError,
            Ready,
            PinEntry,
            SelectRow,
            UnlockWait,
            DrawerActive
        }
        private enum TransitionType { None, Success, Failure, LowBattery }
        private ButtonState[] _buttonState;
        /// <summary>
        /// Read both by KeypadInput_CanExecute and by Keyboard_KeyDown, so keyboard input follows
        /// the same enable rules as the on-screen buttons.
        /// </summary>
        private int[] _enabledButtons;                              // Keypad numbers that are enabled, 0 - 6
        /// <summary>
        /// True while the left mouse button is held on that keypad button. The delayed un-highlight
        /// in the mouse-down handler reads it to decide whether to clear the fill.
        /// </summary>
        private bool[] _activeButtons;
        /// <summary>
        /// One pending 125 ms highlight delay per button. A non-null entry tells the mouse-up
        /// handler that the minimum flash has not yet elapsed.
        /// </summary>
        private CancellationTokenSource[] _activeButtonCancelSources;


        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Timer_Tick can read row status and update
        /// LEDs without marshalling.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _led_timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Flipped on each LED timer tick so that unlocked rows blink: they are lit on every other
        /// tick.
        /// </summary>
        private bool _leds_enabled = false;
        private Brush _greenBrush = new SolidColorBrush(Color.FromRgb(92, 230, 92));
        private Brush _redBrush = new SolidColorBrush(Color.FromRgb(230, 92, 92));


        /// <summary>
        /// Cancels the pending delayed call that restores the status text or raises the unlock-wait
        /// fault. Every SetKeypadMode call cancels it first, so an older delay cannot overwrite a
        /// newer mode.
        /// </summary>
        private CancellationTokenSource _status_cancel_source;

        /// <summary>
        /// Masking character shown once per entered digit. The constructor replaces it with a
        /// larger dot when the status font can display one.
        /// </summary>
        private string _bullet = "•";

        #endregion


        public MainWindow()
        {
            // Must come first: the named controls used below, such as keypad_enter and
            // event_status, are only created by InitializeComponent.
            this.InitializeComponent();
            // Computes the default size and the aspect ratio. The saved position applied further
            // down then overrides Left, Top, Width and Height.
            InitializeWindowSize();

            // Start state as transparent for all keypad buttons
            _buttonState = Enumerable.Repeat(ButtonState.Transparent, 7).ToArray();

            InitializeSystemTray();

            // The handler is attached before Connect runs at the end of the constructor, so
            // controller events raised during the first connection are delivered.
            _driver = DrawerDriverWrapper.DrawerDriverWrapper.CreateInstance();
            _driver.EventOrFault += this.EventOrFaultHandler;

            // Array order must match the command parameters 0–6, because every handler indexes
            // this array with the parsed parameter.
            _keypadButtons = new Button[] { this.keypad_enter, this.keypad_1, this.keypad_2, this.keypad_3,
                this.keypad_4, this.keypad_5, this.keypad_6 };

            // Starts empty so that no button can execute until the first SetKeypadMode call picks
            // a set.
            _enabledButtons = new int[0];
            _activeButtons = Enumerable.Repeat(false, 7).ToArray();
            // All null, meaning no highlight delay is pending for any button.
            _activeButtonCancelSources = Enumerable.Repeat((CancellationTokenSource)null, 7).ToArray();

            _led_timer.Tick += new EventHandler(Timer_Tick);

            this.KeyDown += new KeyEventHandler(Keyboard_KeyDown);

            _pinEntryTimer.Elapsed += new System.Timers.ElapsedEventHandler(PinEntryTimeout);
            _rowSelectTimer.Elapsed += new System.Timers.ElapsedEventHandler(RowSelectTimeout);

            // Checks whether the status font can draw the large dot. If it can, that dot replaces
            // the default bullet in the PIN mask.
            if (FontUtils.CanDisplayString(event_status.FontFamily.Source, "⬤"))
            {
                _bullet = "⬤ ";
            }

            // The current computed size is passed in, presumably as the fallback when nothing is
            // stored. The result is applied in full, including the size.
            var position = Settings.GetWindowPosition(this.Width, this.Height);

            this.Left = position.Left;
            this.Top = position.Top;
            this.Width = position.Width;
            this.Height = position.Height;

            // Connect sets the mode from the controller's state. The legacy check runs after it,
            // so it only changes the mode when Connect leaves the window Disconnected.
            this.Connect();
            this.DetectTalbenorController();
        }

        private void InitializeSystemTray()
        {
            // The icon is read from the app.ico resource packed into the assembly.
            System.IO.Stream iconStream = Application.GetResourceStream(new Uri(@"pack://application:,,,/app.ico", UriKind.RelativeOrAbsolute)).Stream;
            _notifyIcon.Icon = new System.Drawing.Icon(iconStream);
            _notifyIcon.Visible = false;
            _notifyIcon.Click +=
                delegate (object sender, EventArgs args)
                {
                    this.RestoreFromTray();
                };
            // The stream is disposed once System.Drawing.Icon has been constructed from it.
            iconStream.Dispose();
        }

        /// <summary>
        /// Runs once the native window handle exists. The message hook and the device-notification
        /// registration both need that HWND, so they cannot be set up in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

            if (source != null)
            {
                source.AddHook(WndProc);
                // Registers the window for device notifications so that WM_DEVICECHANGE reaches
                // WndProc with arrival and removal details.
                DrawerDriverWrapper.DrawerDriverWrapper.RegisterForDeviceNotifications(source.Handle, false);
            }
        }

        /// <summary>
        /// Minimizing hides the window from the taskbar and shows the tray icon instead.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.Hide();
                _notifyIcon.Visible = true;
            }

            base.OnStateChanged(e);
        }

        /// <summary>
        /// Does nothing unless the tray icon is showing, so repeated clicks or messages while the
        /// window is already visible have no effect.
        /// </summary>
        private void RestoreFromTray()
        {
            if (_notifyIcon.Visible)
            {
                this.Show();
                _notifyIcon.Visible = false;
                this.WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// Sets the outer size so the client area is 400x200. For example, with a 4-pixel frame
        /// border and a 23-pixel caption, the window becomes 408 wide and 231 high, and the aspect
        /// ratio is 408/231.
        /// </summary>
        private void InitializeWindowSize()
        {
            double borderHeight = SystemParameters.ResizeFrameHorizontalBorderHeight;
            double borderWidth = SystemParameters.ResizeFrameVerticalBorderWidth;
            double captionHeight = SystemParameters.CaptionHeight;

            // Original design and implementation at 400x200 (taking borders and caption into account)
            this.Width = 400 + 2 * borderWidth;
            this.Height = 200 + captionHeight + 2 * borderHeight;

            SetAspectRatio(this.Width / this.Height);
            // The starting size is also the minimum, so the window can only grow, keeping the same
            // proportions.
            SetMinimumSize((int)this.Width, (int)this.Height);
        }

        /// <summary>
        /// Translates the raw device-change message through the driver. Arrival reconnects and
        /// completed removal disconnects; node and configuration changes alone trigger no
        /// reconnect.
        /// </summary>
        private void WndProcDeviceChange(IntPtr wParam, IntPtr lParam)
        {
            e_device_change device_change = _driver.InterpretDeviceChange(wParam.ToInt32(), lParam);

            switch (device_change)
            {
            case e_device_change.DBT_DEVNODES_CHANGED:
                break;

            case e_device_change.DBT_CONFIGCHANGED:
                break;

            case e_device_change.DBT_DEVICEARRIVAL:
                // Waits 100 ms after arrival before calling Connect, giving the device time to
                // become available to the driver before it is opened.
                Thread.Sleep(100);
                this.Connect();
                break;

            case e_device_change.DBT_DEVICEREMOVECOMPLETE:
                this.Disconnect();
                break;
            }

            // Queued rather than called directly, so the WMI scan runs after this message has been
            // handled and after Connect or Disconnect has set the mode it checks.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.DetectTalbenorController();
            }));
        }

        private void WndProcExitSizeMove()
        {
            // Saves position and size only when a move or resize finishes, not on every
            // intermediate step.
            Settings.SaveWindowPosition(this.Left, this.Top, this.Width, this.Height);
        }

        /// <summary>
        /// Always returns zero. Only the end-of-move message is marked handled, so the other
        /// messages still get their default processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
            case NativeImports.WM_DEVICECHANGE:
                this.WndProcDeviceChange(wParam, lParam);
                break;

            case NativeImports.WM_EXITSIZEMOVE:
                this.WndProcExitSizeMove();
                handled = true;
                break;

            case 273:
                // Message 273 with wParam 1025 restores the window from the tray, like a click on
                // the tray icon.
                if (wParam.ToInt32() == 1025)
                {
                    this.RestoreFromTray();
                }

                break;
            }

            return IntPtr.Zero;
        }

        // The drawer controller used before the keypad had the same vendor and product IDs
        // This makes it impossible to use the WM_DEVICECHANGE events to distinguish between
        // the old controller and the new one
        // To tell if the old controller is plugged in, check for any USB device with vendor 
        // ID = 1b14 and product ID = 0666, which are not valid for any of our current devices
        // After a device is plugged in or removed, check if the old controller should be
        // shown in the UI
        // See SPR #13845 for more details
        private void DetectTalbenorController()
        {
            // Stays false unless some device matches. A WMI failure is swallowed by the catch
            // below, leaving whatever result was found before the failure.
            bool talbenor_controller_active = false;

            try
            {
                using (ManagementObjectSearcher deviceSearcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_USBControllerDevice"))
                using (ManagementObjectCollection devices = deviceSearcher.Get())
                {
                    foreach (var device in devices)
                    {
                        // The Dependent path is lowercased so that the "vid_" and "pid_" searches
                        // and the comparisons below are case-insensitive.
                        string device_id = device["Dependent"].ToString().ToLower();
                        device.Dispose();

                        int vid_index = device_id.IndexOf("vid_");
                        // Takes the four characters after "vid_". If the id is too short,
                        // Substring throws and the catch ends the whole scan.
                        string vid = device_id.Substring(vid_index + 4).Substring(0, 4);

                        int pid_index = device_id.IndexOf("pid_");
                        string pid = device_id.Substring(pid_index + 4).Substring(0, 4);

                        if (vid == "1b14" && pid == "0666")
                        {
                            talbenor_controller_active = true;
                        }
                    }
                }
            }
            catch (Exception) {}

            // Mode changes happen only from the matching state: the legacy message replaces
            // Disconnected, and it is cleared back to Disconnected only while it is showing. Any
            // other mode is left alone.
            if (talbenor_controller_active)
            {
                if (this._keypadMode == KeypadMode.Disconnected)
                {
                    // Old controller detected
                    this.SetKeypadMode(KeypadMode.LegacyController);
                }
            }
            else
            {
                if (this._keypadMode == KeypadMode.LegacyController)
                {
                    // Old controller disappeared
                    this.SetKeypadMode(KeypadMode.Disconnected);
                }
            }
        }

        /// <summary>
        /// An exception from the driver shows a failure blink, but the mode is still set to
        /// Disconnected right afterwards. That later call cancels the status-restore delay
        /// scheduled by the failure.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                this._driver.disconnect();
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            this.SetKeypadMode(KeypadMode.Disconnected);
        }

        // Attempt to connect to drawer controller
        private void Connect()
        {
            try
            {
                // A false return means the controller could not be opened and the window shows
                // Disconnected. An exception instead goes to HandleException, which returns the
                // window to Ready with a failure blink.
                if (this._driver.connect())
                {
                    // The firmware version is read before any PIN is checked, because SubmitPin
                    // and the PIN readers choose their path from it.
                    this.GetFirmwareVersion();
                    this.GetDrawerRowStatus();

                    int unlocked_row_count = _row_status_list.Count(r => r.latchUnlocked);
                    int open_row_count = _row_status_list.Count(r => this.RowIsOpen(r));

                    // The checks run in priority order: no installed rows, then any configuration
                    // error, then any unlocked latch or open drawer, then Ready. For example, a
                    // bad configuration on an installed row shows ConfigError even if a drawer is
                    // also open.
                    if (this._row_status_list.Count(r => r.rowInstalled) == 0)
                    {
                        // No rows attached, display specific message
                        this.SetKeypadMode(KeypadMode.NoDrawerRows);
                    }
                    else if (this._row_status_list.Count(r => r.configError) > 0)
                    {
                        // Some row is configured incorrectly, display specific message
                        this.SetKeypadMode(KeypadMode.ConfigError);
                    }
                    else if (unlocked_row_count > 0 || open_row_count > 0)
                    {
                        // Drawers are active, bring them up to the correct state
                        // Do not alert the user, that will be handled by the managed code
                        this.SetKeypadMode(KeypadMode.DrawerActive);
                    }
                    else
                    {
                        this.SetKeypadMode(KeypadMode.Ready);
                    }
                }
                else
                {
                    this.SetKeypadMode(KeypadMode.Disconnected);
                }
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }
        }

        // Entry point for events from the drawer controller
        public void EventOrFaultHandler(DrawerDriverWrapper.EventInfo event_info)
        {
            if (event_info.eventCode == EventCode.FAULT_EVENT)
            {
                new Thread(() => FaultHandler(event_info)).Start();
            }
            else
            {
                new Thread(() => EventHandler(event_info)).Start();
            }
        }

        public void EventHandler(DrawerDriverWrapper.EventInfo event_info)
        {
            // Row status is refreshed on the UI thread for every event, including timed events
            // that need no further handling.
            this.Dispatcher.BeginInvoke(new Action(() => this.GetDrawerRowStatus()));

            // Handle events that occur in thread
            switch (event_info.eventCode)
            {
            case EventCode.TIMED_DRAWER_OPEN:
            case EventCode.TIMED_LATCH_INTERMEDIATE:
            case EventCode.TIMED_LATCH_SAFE_UNLOCKED:
            case EventCode.TIMED_LATCH_CLOSED:
                break;

            case EventCode.LATCH_ERROR:
                // Queued on the Dispatcher because LatchFault reads the row list and changes the
                // UI.
                this.Dispatcher.BeginInvoke(new Action(() => this.LatchFault()));
                break;

            case EventCode.DRAWER_OPENED:
            case EventCode.DRAWER_CLOSED:
            case EventCode.LATCH_UNLOCKED:
            case EventCode.LATCH_LOCKED:
                // Any drawer or latch change refreshes the display through DrawerEvent on the UI
                // thread.
                this.Dispatcher.BeginInvoke(new Action(() => this.DrawerEvent()));
                break;
            }
        }

        public void FaultHandler(DrawerDriverWrapper.EventInfo event_info)
        {
            switch (event_info.faultCode)
            {
            // No faults currently handled by keypad application
            }
        }

        /// <summary>
        /// Chooses the outcome from the refreshed status: if nothing is unlocked or open, the
        /// window shows a latch-fault failure and returns to Ready. Otherwise it enters
        /// DrawerActive and redraws the LEDs right away instead of waiting for the next timer tick.
        /// </summary>
        public void LatchFault()
        {
            GetDrawerRowStatus();
            int latch_unlock_count = this._row_status_list.Count(r => r.latchUnlocked);
            int drawer_open_count = this._row_status_list.Count(r => this.RowIsOpen(r));

            if (latch_unlock_count == 0 && drawer_open_count == 0)
            {
                SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Fault: Problem with drawer latch");
            }
            else
            {
                SetKeypadMode(KeypadMode.DrawerActive);
                this.DrawerActiveUpdate(false);
            }
        }

        /// <summary>
        /// Used by every driver call in this class. Any exception blinks red, shows the exception
        /// text, and then settles in Ready.
        /// </summary>
        private void HandleException(Exception except)
        {
            this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, except.Message);
        }

        /// <summary>
        /// The result value is received but not shown; the message is the same for every unexpected
        /// code.
        /// </summary>
        private void HandleUnexpectedDrawerResult(int result)
        {
            this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Drawer controller returned unexpected value");
        }

        /// <summary>
        /// On failure the previous cached version is returned unchanged. That is 0 if no read has
        /// ever succeeded, which sends PIN checks down the software path.
        /// </summary>
        private int GetFirmwareVersion()
        {
            try
            {
                this._firmware_version = this._driver.GetFirmwareVersion();
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return this._firmware_version;
        }

        /// <summary>
        /// A DrawerTimeoutException is ignored, keeping the previous list and count. Other
        /// exceptions cause a failure blink.
        /// </summary>
        private int GetDrawerRowStatus()
        {
            try
            {
                this._row_status_list = this._driver.GetDrawerStatus();
                this._row_count = this._row_status_list.Count(r => r.rowInstalled);
            }
            catch (DrawerTimeoutException) {}
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return this._row_count;
        }

        /// <summary>
        /// Returns INVALID_PIN without asking the driver when firmware is below 4 or the call
        /// throws.
        /// </summary>
        private AuthStatus AuthenticatePinController(string pin)
        {
            AuthStatus auth = AuthStatus.INVALID_PIN;

            try
            {
                if (this._firmware_version >= 4)
                {
                    auth = this._driver.AuthenticatePin(pin);
                }
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return auth;
        }

        private List<string> GetAllPins()
        {
            List<string> pins = new List<string>();

            try
            {
                // Trailing '0' characters are removed, so a stored "1234000" compares equal to the
                // typed "1234". This works because keypad digits are 1–6, so an entered PIN has no
                // zeros.
                pins = this._driver.GetAllPins().Select(p => p.TrimEnd('0')).ToList();
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return pins;
        }

        /// <summary>
        /// Firmware below 3, or any error, gives "00000". The keypad digits 1–6 cannot produce that
        /// string. Unlike the other readers, an error here does not trigger HandleException.
        /// </summary>
        private string GetPharmacyPin()
        {
            string pin = "";

            try
            {
                if (this._firmware_version >= 3)
                {
                    pin = this._driver.GetPharmacyPin().TrimEnd('0');
                }
                else
                {
                    pin = "00000";
                }
            }
            catch (Exception)
            {
                pin = "00000";
            }

            return pin;
        }

        /// <summary>
        /// Returns an empty string when reading fails. AuthenticatePinSoftware rejects any PIN
        /// shorter than 4 before comparing, so an empty string never matches.
        /// </summary>
        private string GetMasterPin()
        {
            string pin = "";

            try
            {
                pin = this._driver.GetMasterPin().TrimEnd('0');
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            return pin;
        }

        private bool RowIsOpen(DrawerDriverWrapper.RowStatus row)
        {
            // A row counts as open if any of its drawer flags is set, whether from the
            // three-drawer layout or the single-drawer layout.
            return row.drawer1Open || row.drawer2Open || row.drawer3Open || row.drawerSingleOpen;
        }

        /// <summary>
        /// Each fill is queued on the button's Dispatcher, so this can be called from the animation
        /// threads as well as from the UI thread.
        /// </summary>
        private void SetLedColorAllButtons(Brush brush)
        {
            Array.ForEach(this._keypadButtons, b =>
            {
                b.Dispatcher.BeginInvoke(new Action(() =>
                    KeypadButtonProperties.SetFill(b, brush)
                ));
            });
        }

        // Perform blinking animation that signifies failure
        private void KeypadFailure(KeypadMode nextMode, string message)
        {
            // Blink all buttons red 3 times
            this.SetLedColorAllButtons(_redBrush);
            // Runs on its own thread, so these sleeps pause only the animation and not the UI. The
            // two red flashes plus gaps take about 600 ms before the target mode is restored.
            Thread.Sleep(200);
            this.SetLedColorAllButtons(Brushes.Transparent);
            Thread.Sleep(200);
            this.SetLedColorAllButtons(_redBrush);
            Thread.Sleep(200);
            this.SetLedColorAllButtons(Brushes.Transparent);

            // After the blink, SetKeypadMode is called again with no transition, which shows the
            // message for 3 seconds and then the target mode's status.
            this.Dispatcher.BeginInvoke(new Action(() => {
                this.SetKeypadMode(nextMode, TransitionType.None, message);
            }));
        }

        // Perform blinking animation that signifies low battery
        private void KeypadLowBattery(KeypadMode nextMode, string message)
        {
            // Alternates green on even steps and red on odd steps: 10 steps of 200 ms each, about
            // 2 seconds, then clears all buttons.
            Brush brush = Brushes.Transparent;

            // Blink 10 times
            for (int i = 0; i < 10; i++)
            {
                if (i % 2 == 0)
                {
                    brush = _greenBrush;
                }
                else
                {
                    brush = _redBrush;
                }

                // The lambda reads the shared brush variable when the queued call runs, not when
                // it is queued. A queued fill may therefore use a later step's color if the UI
                // thread falls behind.
                Array.ForEach(this._keypadButtons, b =>
                {
                    b.Dispatcher.BeginInvoke(new Action(() =>
                        KeypadButtonProperties.SetFill(b, brush)
                    ));
                });

                Thread.Sleep(200);
            }

            Array.ForEach(this._keypadButtons, b =>
            {
                b.Dispatcher.BeginInvoke(new Action(() =>
                    KeypadButtonProperties.SetFill(b, Brushes.Transparent)
                ));
            });

            this.Dispatcher.BeginInvoke(new Action(() => {
                this.SetKeypadMode(nextMode, TransitionType.None, message);
            }));
        }

        /// <summary>
        /// Applies a mode, or with a transition plays the animation first. Pending status delays
        /// are cancelled and both input timers are stopped on every call, so leaving PinEntry or
        /// SelectRow by any route disarms their timeouts.
        /// </summary>
        private void SetKeypadMode(KeypadMode mode, TransitionType transition = TransitionType.None, string message = null)
        {
            string mode_status = string.Empty;

            if (_status_cancel_source != null)
            {
                try
                {
                    // Cancel can throw ObjectDisposedException if the source has already been
                    // disposed elsewhere. In both branches the reference is dropped so that a new
                    // source can be created below.
                    this._status_cancel_source.Cancel();
                    this._status_cancel_source = null;
                }
                catch (ObjectDisposedException)
                {
                    this._status_cancel_source = null;
                }
            }

            this._pinEntryTimer.Stop();
            this._rowSelectTimer.Stop();

            if (transition != TransitionType.None)
            {
                // In the transition path the requested mode is not stored yet. The animation
                // thread calls back with TransitionType.None to apply it.
                this._keypadMode = KeypadMode.Transition;

                if (message != null)
                {
                    this.event_status.Text = message;
                }

                if (transition == TransitionType.Failure)
                {
                    // Called with no arguments, which disables every button while the animation
                    // plays.
                    this.SetEnabledKeypadButtons();
                    new Thread(() => this.KeypadFailure(mode, message)).Start();
                }
                else if (transition == TransitionType.LowBattery)
                {
                    this.SetEnabledKeypadButtons();
                    new Thread(() => this.KeypadLowBattery(mode, message)).Start();
                }

                // A transition value other than Failure or LowBattery would only set Transition
                // and return without starting a thread.
                return;
            }

            // PinEntry has no case. It keeps the buttons enabled by Ready and gets an empty mode
            // status, which PinDigitEntered then overwrites with the masked PIN.
            switch (mode)
            {
            case KeypadMode.LegacyController:
                this.SetEnabledKeypadButtons();
                this._led_timer.Stop();
                this.SetLedColorAllButtons(Brushes.Transparent);
                this.connection_status.Text = "Disconnected";
                mode_status = "Detected incompatible drawer controller";
                break;

            case KeypadMode.Disconnected:
                this.SetEnabledKeypadButtons();
                this._led_timer.Stop();
                this.SetLedColorAllButtons(Brushes.Transparent);
                this.connection_status.Text = "Disconnected";
                mode_status = "";
                break;

            case KeypadMode.NoDrawerRows:
                this.SetEnabledKeypadButtons();
                this.connection_status.Text = "Connected";
                mode_status = "No drawer units are connected to the drawer controller";
                break;

            case KeypadMode.ConfigError:
                this.SetEnabledKeypadButtons();
                // Row numbers are 1-based list positions. For example, if the second and fourth
                // entries have configError set, the text reads "Invalid row configuration on rows:
                // 2 4".
                List<int> errors = this._row_status_list.Select((row, index) => new { Row = row, Index = index + 1 })
                    .Where(r => r.Row.configError).Select(r => r.Index).ToList();
                this.connection_status.Text = "Connected";
                mode_status = string.Format("Invalid row configuration on rows: {0}", string.Join(" ", errors));
                break;

            case KeypadMode.Ready:
                // Enter plus all six digits are enabled, and any partial PIN is discarded.
                this.SetEnabledKeypadButtons(0, 1, 2, 3, 4, 5, 6);
                this._pin.Clear();
                this.connection_status.Text = "Connected";
                mode_status = "Ready";
                break;

            case KeypadMode.SelectRow:
                // Only installed rows can be picked. With a row count of 3 this enables buttons 1,
                // 2 and 3. Enter (0) stays disabled, so "unlock all" is not offered here.
                this.SetEnabledKeypadButtons(Enumerable.Range(1, _row_count).ToArray());
                this._rowSelectTimer.Start();
                mode_status = "Select row to unlock";
                break;

            case KeypadMode.UnlockWait:
                this.SetEnabledKeypadButtons();
                mode_status = "Waiting for drawers to unlock";

                // Prepare cancellation token
                this._status_cancel_source = new CancellationTokenSource();

                // Occurs asynchronously, allowing processing to continue
                AsyncUtils.DelayCall(6000, this._status_cancel_source, () => {
                    this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Fault: Problem with drawer latch");
                });
                break;

            case KeypadMode.DrawerActive:
                this.SetEnabledKeypadButtons();

                // Starting the timer only when it is stopped keeps the blink phase steady when
                // DrawerActive is applied again on each drawer event.
                if (!this._led_timer.IsEnabled)
                {
                    this._led_timer.Interval = TimeSpan.FromMilliseconds(500);
                    this._led_timer.Start();
                }

                break;
            }

            // A message is shown first and replaced by the mode status after 3 seconds. For
            // example, HandleException shows the error text, which later changes to "Ready".
            if (message != null)
            {
                this.event_status.Text = message;
                
                // Prepare cancellation token
                this._status_cancel_source = new CancellationTokenSource();

                // Occurs asynchronously, allowing processing to continue
                AsyncUtils.DelayCall(3000, this._status_cancel_source, () => {
                    this.event_status.Text = mode_status;
                });
            }
            else
            {
                this.event_status.Text = mode_status;
            }

            this._keypadMode = mode;
        }

        // Indicate to WPF that keypad buttons should be updated
        private void SetEnabledKeypadButtons(params int[] enabled_buttons)
        {
            // Stores the new set and asks WPF to query CanExecute again, which enables or disables
            // each bound button from this array.
            this._enabledButtons = enabled_buttons;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The first key press moves Ready to PinEntry. Later digits are appended, and Enter (0)
        /// submits the PIN.
        /// </summary>
        private void PinDigitEntered(int digit)
        {
            if (this._keypadMode == KeypadMode.Ready)
            {
                // First digit entered, enter pin entry mode
                this.SetKeypadMode(KeypadMode.PinEntry);
            }

            // 7 is maximum length of valid pin
            if (this._pin.Count >= 7 && digit != 0)
            {
                // PIN can't exist, try again
                this._pin.Clear();
                // No message is passed, so the event text keeps the masked PIN during the blink
                // and then shows "Ready".
                SetKeypadMode(KeypadMode.Ready, TransitionType.Failure);
                return;
            }

            // Stop and start the pin entry timer with each button entry
            this._pinEntryTimer.Stop();
            // Stop followed by Start resets the 5-second countdown, so the timeout measures idle
            // time since the last key.
            this._pinEntryTimer.Start();

            // Add digit onto pin
            if (digit > 0)
            {
                this._pin.Add(digit);
                // Shows one bullet per digit, never the digits themselves.
                this.event_status.Text = "Enter PIN: " + string.Concat(Enumerable.Repeat(this._bullet + " ", this._pin.Count));
            }
            else if (digit == 0)
            {
                this.SubmitPin();
            }
        }

        /// <summary>
        /// All three PIN sets are read before the length check, so every submission makes the
        /// driver calls even for a PIN that is too short.
        /// </summary>
        private AuthStatus AuthenticatePinSoftware(string pin)
        {
            List<string> pins = this.GetAllPins();
            string pharmacyPin = this.GetPharmacyPin();
            string masterPin = this.GetMasterPin();

            AuthStatus auth = AuthStatus.INVALID_PIN;

            // Accepted lengths are 4 to 7. Master takes precedence over pharmacy, and pharmacy
            // over the normal list, if the same PIN appears in more than one.
            if (pin.Length < 4 || pin.Length > 7)
            {
                auth = AuthStatus.INVALID_PIN;
            }
            else if (pin == masterPin)
            {
                auth = AuthStatus.VALID_PIN_MASTER;
            }
            else if (pin == pharmacyPin)
            {
                auth = AuthStatus.VALID_PIN_PHARMACY;
            }
            else if (pins.Contains(pin))
            {
                auth = AuthStatus.VALID_NORMAL_PIN;
            }
            else
            {
                auth = AuthStatus.INVALID_PIN;
            }

            return auth;
        }

        /// <summary>
        /// Turns the digit list into a string, checks it by the path the firmware supports, and
        /// acts on the result.
        /// </summary>
        private void SubmitPin()
        {
            AuthStatus auth = AuthStatus.INVALID_PIN;
            bool unlockAll = false;

            // The digits are joined without separators; for example, the list 3, 1, 4, 2 becomes
            // "3142".
            string pin = string.Concat(this._pin);

            if (pin.Length < 1)
            {
                SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Invalid PIN");
                return;
            }

            // Check if PIN is valid
            if (this._firmware_version >= 4)
            {
                auth = this.AuthenticatePinController(pin);
            }
            else
            {
                auth = this.AuthenticatePinSoftware(pin);
            }

            // Unlock mode is read only on firmware 3 and up. On older firmware unlockAll stays
            // false, so multi-row setups always prompt for a row.
            if (this._firmware_version >= 3)
            {
                try
                {
                    unlockAll = this._driver.GetUnlockMode() == 1;
                }
                catch (Exception e)
                {
                    this.HandleException(e);
                }
            }

            switch (auth)
            {
            case AuthStatus.VALID_NORMAL_PIN:

                // Normal pin
                if (this._row_count == 1)
                {
                    // Only one row installed
                    this.UnlockDrawerRow(1);
                }
                else if (unlockAll)
                {
                    // Multiple rows installed, unlock all drawer rows at once
                    this.UnlockDrawerRow(0);
                }
                else
                {
                    // Multiple rows installed, prompt user to choose
                    this.SetKeypadMode(KeypadMode.SelectRow);
                }

                break;

            case AuthStatus.VALID_PIN_PHARMACY:

                // Pharmacy pin
                this.EnterPharmacyMode();
                break;

            case AuthStatus.VALID_PIN_MASTER:

                // Master pin
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Invalid PIN");
                break;

            case AuthStatus.INVALID_PIN:

                // Invalid pin
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Invalid PIN");
                break;
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread. The timer is stopped here and the mode change is queued
        /// onto the UI thread.
        /// </summary>
        private void PinEntryTimeout(object sender, System.Timers.ElapsedEventArgs e)
        {
            this._pinEntryTimer.Stop();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Input period timed out");
            }));
        }

        private void RowSelectTimeout(object sender, System.Timers.ElapsedEventArgs e)
        {
            this._rowSelectTimer.Stop();

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Input period timed out");
            }));
        }

        /// <summary>
        /// Row 0 unlocks every row; 1–6 unlock one row. The result code from the driver chooses the
        /// next mode.
        /// </summary>
        private void UnlockDrawerRow(int row)
        {
            int unlock_result = 0;

            // Stopped before the driver call, so the 5-second selection timeout cannot fire while
            // the unlock request is being processed.
            this._rowSelectTimer.Stop();

            try
            {
                if (row == 0)
                {
                    unlock_result = this._driver.UnlockAllDrawerRows();
                }
                else
                {
                    unlock_result = this._driver.UnlockDrawerRow(row);
                }
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            // Codes outside the UnlockDrawerResultCode enum cause a failure blink. Such a code
            // matches no case in the switch below, so that blink decides the final mode.
            if (!Enum.IsDefined(typeof(DrawerDriverWrapper.UnlockDrawerResultCode), unlock_result))
            {
                this.HandleUnexpectedDrawerResult(unlock_result);
            }

            switch ((DrawerDriverWrapper.UnlockDrawerResultCode) unlock_result)
            {
            case DrawerDriverWrapper.UnlockDrawerResultCode.SUCCESS:
                // A successful request only means the command was accepted. UnlockWait then waits
                // up to 6 seconds for a drawer event confirming the unlock.
                this.SetKeypadMode(KeypadMode.UnlockWait);
                break;

            case DrawerDriverWrapper.UnlockDrawerResultCode.BATTERY_TOO_LOW:
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.LowBattery, "Battery charge level is too low to unlock drawers");
                break;

            case DrawerDriverWrapper.UnlockDrawerResultCode.DRAWER_BUSY:
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Drawer controller is busy");
                break;

            case DrawerDriverWrapper.UnlockDrawerResultCode.INVALID_DRAWER_ROW:
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Invalid drawer row");
                break;
            }
        }

        /// <summary>
        /// Follows the same pattern as UnlockDrawerRow, with the pharmacy result codes. Success
        /// waits for the drawer events in UnlockWait.
        /// </summary>
        private void EnterPharmacyMode()
        {
            int pharmacy_result = 0;

            try
            {
                pharmacy_result = this._driver.EnterPharmacyMode();
            }
            catch (Exception e)
            {
                this.HandleException(e);
            }

            if (!Enum.IsDefined(typeof(DrawerDriverWrapper.EnterPharmacyResultCode), pharmacy_result))
            {
                this.HandleUnexpectedDrawerResult(pharmacy_result);
            }

            switch ((DrawerDriverWrapper.EnterPharmacyResultCode) pharmacy_result)
            {
            case DrawerDriverWrapper.EnterPharmacyResultCode.SUCCESS:
                this.SetKeypadMode(KeypadMode.UnlockWait);
                break;

            case DrawerDriverWrapper.EnterPharmacyResultCode.BATTERY_TOO_LOW:
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.LowBattery, "Battery charge level is too low to unlock drawers");
                break;

            case DrawerDriverWrapper.EnterPharmacyResultCode.DRAWER_BUSY:
                this.SetKeypadMode(KeypadMode.Ready, TransitionType.Failure, "Drawer controller is busy");
                break;
            }
        }

        // Called from thread to update interface and handle unmanaged resources
        private void DrawerEvent()
        {
            // Called on the UI thread through the Dispatcher. It reads fresh status before
            // deciding between DrawerActive and Ready.
            GetDrawerRowStatus();
            int latch_unlock_count = this._row_status_list.Count(r => r.latchUnlocked);
            int drawer_open_count = this._row_status_list.Count(r => this.RowIsOpen(r));

            // DrawerActive is set first so that the mode check in DrawerActiveUpdate passes. This
            // also cancels any UnlockWait fault delay.
            SetKeypadMode(KeypadMode.DrawerActive);

            if (latch_unlock_count == 0 && drawer_open_count == 0)
            {
                // When nothing is unlocked or open, the blink timer is stopped and the LEDs are
                // cleared directly. This code is on the UI thread, so no Dispatcher call is
                // needed.
                this._led_timer.Stop();

                // Turn off LEDs
                Array.ForEach(this._keypadButtons, b =>
                {
                    KeypadButtonProperties.SetFill(b, Brushes.Transparent);
                });

                // No drawers, return to ready
                SetKeypadMode(KeypadMode.Ready);
            }
            else
            {
                this.DrawerActiveUpdate(false);
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Runs every 500 ms while drawers are active. Passing true makes the unlocked rows
            // blink.
            DrawerActiveUpdate(true);
        }

        // Called from tick handler or thread to update interface
        // toggleLEDState = true for tick, false otherwise
        private void DrawerActiveUpdate(bool toggleLEDState)
        {
            HashSet<int> litRows = new HashSet<int>();
            GetDrawerRowStatus();

            // Rows with latch unlocked
            var unlockedRows = this._row_status_list.Select((row, index) => new { Row = row, Index = index + 1 })
                .Where(r => r.Row.latchUnlocked).Select(r => r.Index).ToList();

            // Rows with latch open
            var openRows = this._row_status_list.Select((row, index) => new { Row = row, Index = index + 1 })
                .Where(r => this.RowIsOpen(r.Row)).Select(r => r.Index).ToList();

            // Status is read in every mode, but LEDs and text change only in DrawerActive.
            if (_keypadMode == KeypadMode.DrawerActive)
            {
                // All open drawers' LEDs should be lit constantly
                if (openRows.Count > 0)
                {
                    litRows.UnionWith(openRows);
                }

                // All unlocked drawers' LEDs should blink
                if (toggleLEDState)
                {
                    this._leds_enabled = !this._leds_enabled;

                    if (this._leds_enabled)
                    {
                        // Example: with row 2 open and row 3 unlocked, a tick that turns
                        // _leds_enabled on lights buttons 2 and 3; the next tick lights only 2.
                        litRows.UnionWith(unlockedRows);
                    }
                }

                // Light designated keypad LEDs green
                for (int i = 0; i < _keypadButtons.Length; i++)
                {
                    // Button index i stands for row i. Row numbers start at 1, so Enter (index 0)
                    // is never lit.
                    if (litRows.Contains(i))
                    {
                        // The index is passed as an argument to the queued delegate, so each
                        // queued fill targets the button for that loop step.
                        this.Dispatcher.BeginInvoke(new Action<int>(j =>
                            KeypadButtonProperties.SetFill(_keypadButtons[j], _greenBrush)), i);
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(new Action<int>(j =>
                            KeypadButtonProperties.SetFill(_keypadButtons[j], Brushes.Transparent)), i);
                    }
                }

                // Show events
                this.DrawerActiveUpdateStatus(unlockedRows, openRows);
            }
        }

        /// <summary>
        /// Open drawers take precedence over unlocked latches in the text. If nothing is open or
        /// unlocked, the text is left unchanged.
        /// </summary>
        private void DrawerActiveUpdateStatus(List<int> unlocked_rows, List<int> open_rows)
        {
            if (open_rows.Count == 0)
            {
                // No rows open, are rows unlocked?
                if (_row_count == 1 && unlocked_rows.Count == 1)
                {
                    // Only one row and one row unlocked
                    event_status.Text = "Drawers unlocked";
                }
                else if (unlocked_rows.Count == _row_count)
                {
                    // Rows are installed, and all are unlocked
                    event_status.Text ="All drawer rows unlocked";
                }
                else if (unlocked_rows.Count == 1)
                {
                    // Rows are installed, but only some unlocked
                    event_status.Text = String.Format("Drawer row {0} unlocked", unlocked_rows.First());
                }
                else if (unlocked_rows.Count > 1)
                {
                    // Rows are installed, and some, but not all unlocked
                    event_status.Text = String.Format("Drawer rows unlocked: {0}", string.Join(" ", unlocked_rows));
                }
            }
            else
            {
                // Some rows open
                if (_row_count == 1)
                {
                    // Only one row
                    event_status.Text = "Drawer open";
                }
                else if (open_rows.Count == 1)
                {
                    // Only one open drawer
                    event_status.Text = String.Format ("Drawer row {0} open", open_rows.First());
                }
                else if (open_rows.Count > 1)
                {
                    // Multiple open drawers
                    event_status.Text = String.Format("Drawer rows open: {0}", string.Join(" ", open_rows));
                }
            }
        }

        // User pressed a button on the keypad
        // button is 0-6
        private void KeypadInput(int button)
        {
            // Modes without a case, such as UnlockWait, DrawerActive or Transition, ignore the
            // press.
            switch (this._keypadMode)
            {
            case KeypadMode.Ready:
            case KeypadMode.PinEntry:

                this.PinDigitEntered(button);
                break;

            case KeypadMode.SelectRow:
                
                // Passes the button number as the row; 0 would mean all rows, but Enter is
                // disabled in SelectRow.
                this.UnlockDrawerRow(button);
                break;
            }
        }

        // Command Invocation
        private void KeypadInput_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Button b = e.Source as Button;
            int? param;

            try
            {
                // A missing parameter or one that cannot be parsed is ignored, so only buttons
                // with a numeric parameter produce input.
                param = int.Parse((string)e.Parameter);
            }
            catch
            {
                param = null;
            }

            if (b != null && param.HasValue)
            {
                KeypadInput(param.Value);
            }
        }

        // Called to enable and disable keypad buttons
        private void KeypadInput_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Parses the same string parameter as KeypadInput_Executed. A missing or non-numeric
            // parameter leaves the command disabled.
            int? param;

            if (e.Parameter != null)
            {
                try
                {
                    param = int.Parse((string)e.Parameter);
                }
                catch
                {
                    param = null;
                }
            }
            else
            {
                param = null;
            }

            // Buttons are enabled if their parameter is in the list of enabled buttons
            if (param != null)
            {
                e.CanExecute = _enabledButtons.Contains(param.Value);
            }
            else
            {
                e.CanExecute = false;
            }
        }

        // Animates on mouse down
        private void KeypadInput_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Button b = e.Source as Button;
            int? param = null;

            if (b == null)
            {
                return;
            }

            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            try
            {
                param = int.Parse((string)b.CommandParameter);
            }
            catch
            {
                param = null;
            }

            switch (_keypadMode)
            {
            case KeypadMode.Ready:
            case KeypadMode.PinEntry:
            case KeypadMode.SelectRow:

                KeypadButtonProperties.SetFill(b, _greenBrush);

                if (param != null)
                {
                    // Marked as held before the delay starts. The delayed callback clears the fill
                    // only if the button has been released by then.
                    _activeButtons[param.Value] = true;

                    if (_activeButtonCancelSources[param.Value] != null)
                    {
                        // A new press cancels the previous press's pending delay, so an older
                        // callback cannot clear the new highlight early.
                        _activeButtonCancelSources[param.Value].Cancel();
                    }

                    _activeButtonCancelSources[param.Value] = new CancellationTokenSource();

                    AsyncUtils.DelayCall(125, _activeButtonCancelSources[param.Value], i => {
                        if (!_activeButtons[i])
                        {
                            // UnlockWait is included because Enter can switch the mode within the
                            // 125 ms; the flash must still end in that case.
                            if (_keypadMode == KeypadMode.Ready ||
                                _keypadMode == KeypadMode.PinEntry ||
                                _keypadMode == KeypadMode.SelectRow ||
                                _keypadMode == KeypadMode.UnlockWait)
                            {
                                KeypadButtonProperties.SetFill(_keypadButtons[i], Brushes.Transparent);
                            }
                        }

                        // Null marks the delay as finished, so a later mouse-up clears the fill
                        // itself.
                        _activeButtonCancelSources[param.Value] = null;
                    }, param.Value);
                }

                break;
            }
        }

        // Animates on mouse up
        private void KeypadInput_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            Button b = e.Source as Button;
            int? param;

            if (b == null)
            {
                return;
            }

            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            try
            {
                param = int.Parse((string)b.CommandParameter);
            }
            catch
            {
                param = null;
            }

            switch (_keypadMode)
            {
            case KeypadMode.Ready:
            case KeypadMode.PinEntry:
            case KeypadMode.SelectRow:

                if (param != null)
                {
                    _activeButtons[param.Value] = false;

                    // If the 125 ms delay is still pending, the fill is left for that callback.
                    // For example, a 30 ms click stays green until 125 ms, while a 400 ms press
                    // clears on release.
                    if (_activeButtonCancelSources[param.Value] == null)
                    {
                        KeypadButtonProperties.SetFill(b, Brushes.Transparent);
                    }
                }

                break;
            }
        }

        // Animates on mouse leave
        private void KeypadInput_MouseLeave(object sender, MouseEventArgs e)
        {
            Button b = e.Source as Button;

            if (b == null)
            {
                return;
            }

            // Was this event captured? Pressing the key right before exiting will capture the event
            // This might mean that the mouse is down for this button
            if (Mouse.Captured == null)
            {
                return;
            }

            switch (_keypadMode)
            {
            // Only Ready clears the highlight when the pointer leaves; in other modes it stays
            // until the release or the delay clears it.
            case KeypadMode.Ready:
                KeypadButtonProperties.SetFill(b, Brushes.Transparent);
                break;
            }
        }

        // Keyboard Input
        private void Keyboard_KeyDown(object sender, KeyEventArgs e)
        {
            int? parameter;

            switch (e.Key)
            {
            // Enter maps to parameter 0, and both the top-row and numpad digits 1–6 map to their
            // own numbers.
            case Key.Return: { parameter = 0; } break;
            case Key.D1: case Key.NumPad1: { parameter = 1; } break;
            case Key.D2: case Key.NumPad2: { parameter = 2; } break;
            case Key.D3: case Key.NumPad3: { parameter = 3; } break;
            case Key.D4: case Key.NumPad4: { parameter = 4; } break;
            case Key.D5: case Key.NumPad5: { parameter = 5; } break;
            case Key.D6: case Key.NumPad6: { parameter = 6; } break;
            default: { parameter = null; } break;
            }

            // Keyboard input does not pass through CanExecute, so the enabled list is checked here
            // instead.
            if (parameter != null && _enabledButtons.Contains(parameter.Value))
            {
                KeypadInput(parameter.Value);
            }
        }

        /// <summary>
        /// Keeps a single About window: a second request focuses the open one instead of creating
        /// another.
        /// </summary>
        private void About_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (this._about == null)
            {
                // The firmware version is passed only in a connected state. Disconnected or legacy
                // modes pass null, so the version field is not set.
                if (this._keypadMode != KeypadMode.Disconnected &&
                    this._keypadMode != KeypadMode.LegacyController)
                {
                    // Set version field
                    this._about = new AboutBox(this._firmware_version);
                }
                else
                {
                    // Don't set version field
                    this._about = new AboutBox(null);
                }

                this._about.Closed += About_Closed;
                this._about.Show();
            }
            else
            {
                this._about.Focus();
            }
        }

        private void About_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void About_Closed(object sender, EventArgs e)
        {
            ((Window) sender).Closed -= About_Closed;
            // Unsubscribes and clears the reference, so the next About request opens a new window.
            this._about = null;
        }
    }
}
