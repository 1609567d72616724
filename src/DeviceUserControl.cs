/*
 * Hosts an embedded Flash player that draws a device skin, and lays one TouchScreen child control
 * over each emulated display that the swf registers through an AddScreen call. Calls from the swf
 * arrive through FlashPlayerExternalInterfaceProxy.FunctionCall and are dispatched by name to
 * screen setup, plug-in proxy calls, device events, rotation and resize handling. In the other
 * direction, this control calls into the swf's BrewMpAsLibrary object for sizes, screen rectangles
 * and frame updates. Raw frames enter through UpdateDeviceScreen, are marshalled to the UI thread
 * and copied into a 32bpp bitmap turned by the current rotation. They are then shown either on the
 * TouchScreen above the swf or, PNG-encoded as base64, inside the swf. The _screens dictionary,
 * _rotation and the render-destination flags are shared by all these paths, and LoadDevice clears
 * the screens before a new swf is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Permissions;
using System.Windows.Forms;
using AxShockwaveFlashObjects;
using SimTargetManagement.Core;

namespace DeviceRendering
{
    /// <summary>
    /// UpdateDeviceScreen and LoadDevice check InvokeRequired and move their control work to the UI
    /// thread through Invoke; the other members touch controls directly on the calling thread.
    /// </summary>
    public class DeviceUserControl : UserControl
    {
        /// <summary>
        /// Name of the object inside the swf that every _flashPlayerProxy.Call in this class
        /// addresses.
        /// </summary>
        private const string BrewMpAsLibrary = "BrewMpAsLibrary";
        /// <summary>
        /// Keys of the rotate message, kept in lower case because HandleSimEvtScreenRotate trims
        /// and lower-cases each key before comparing.
        /// </summary>
        private const string Angle = "angle";
        private const string IsSwfRotatingOnScreen = "isswfrotatingonscreen";

        // MP Defines
        private const int EVT_KEY = 0x100;
        /// <summary>
        /// EVT_KEY_PRESS (0x101 = 257) and EVT_KEY_RELEASE (0x102 = 258) are matched against the
        /// integer event codes the swf sends in SendDeviceEvent; a press also raises EVT_KEY.
        /// </summary>
        private const int EVT_KEY_PRESS = 0x101;
        private const int EVT_KEY_RELEASE = 0x102;


        public event System.EventHandler NativeSizeChanged;
        public event SendBrewEventHandler SendBrewEvent;
        public event SendBrewStringEventHandler SendBrewStringEvent;
        public event SendSimulatorStringEventHandler SendSimulatorStringEvent;
        public event GenericMessageEventHandler OutputMessage;
        public event System.EventHandler PowerOnOffEvent;

        /// <summary>
        /// Defaults that hold until FlashPlayerReady and ResizeDeviceDisplay overwrite them with
        /// the values the swf returns.
        /// </summary>
        private Size _nativeSize = new Size(240, 320);
        private Size _scaledSize = new Size(240, 320);

        /// <summary>
        /// _flashPlayer loads the device swf; the proxy wraps it for ExternalInterface calls in
        /// both directions.
        /// </summary>
        private AxShockwaveFlash _flashPlayer;
        private FlashPlayerExternalInterfaceProxy _flashPlayerProxy;
        /// <summary>
        /// Delegate types that let Invoke run screen removal and frame updates on the UI thread;
        /// one instance of each is built in the constructor.
        /// </summary>
        private delegate void SafeRemoveChild(TouchScreen s);
        private delegate void SafeUpdateDeviceScreenDelegate(ScreenUpdateEventArgs args);
        private SafeUpdateDeviceScreenDelegate _safeUpdateDeviceScreenDelegate;
        private SafeRemoveChild _safeRemoveChild;
        /// <summary>
        /// _menuRenderScreenInSwf is the host's choice from SetMenuRenderScreenDestination,
        /// _isResizingSwf is true from a Resize event until the resize ends, and _isOverlayOn
        /// follows the swf's OverlayOn call. SafeUpdateDeviceScreen pushes frames into the swf when
        /// either of the first two is true or _isOverlayOn is false.
        /// </summary>
        private bool _menuRenderScreenInSwf;
        private bool _isResizingSwf;
        private bool _isFingerPrintEnabled;
        private bool _isOverlayOn = true;

        /// <summary>
        /// _lastResizeTicks and _resizingSwfDuration are DateTime ticks of 100 nanoseconds, so the
        /// 100-tick duration is 10 microseconds; the timer, set to 1000 ms, ends a resize when no
        /// frame does.
        /// </summary>
        private long _lastResizeTicks;
        private long _resizingSwfDuration = 100;
        private System.Windows.Forms.Timer _resizingTimer;
        /// <summary>
        /// Keyed by screen CLSID; each entry holds its TouchScreen control and the last frame
        /// bitmap. LoadDevice replaces it with a new dictionary and Dispose sets it to null, which
        /// is why several methods test it for null.
        /// </summary>
        private Dictionary<ScreenClsid, ScreenData> _screens = new Dictionary<ScreenClsid, ScreenData>();
        /// <summary>
        /// Plug-in IDs seen in PluginProxyInvoke calls, stored without duplicates; only these IDs
        /// get property updates and the Initialized notice forwarded to the swf.
        /// </summary>
        private List<uint> _plugInIDs = new List<uint>();

        /// <summary>
        /// Screen rotation in degrees. The numeric rotate event sets it in quarter turns from 0 to
        /// 270, the string rotate path sets it to the parsed angle when isSwfRotatingOnScreen is
        /// true and to 0 otherwise, and LoadDevice resets it to 0.
        /// </summary>
        private int _rotation;
        private SimTarget _currentTarget;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Designer-created player docked to fill; the constructor adds _flashPlayer after it and
        /// brings that one to front, and only _flashPlayer is wired to the proxy and LoadMovie.
        /// </summary>
        private AxShockwaveFlashObjects.AxShockwaveFlash axShockwaveFlash1;

        /// <summary>
        /// Gets and sets the native size of the emulated device display.
        /// Native refers to the physical display size, not the scaled value, such as 128x160, at 1x zoom.
        /// This size, combined with the enumerated scale factor, determines the two scaled sizes, ScaledSize and ScreenScaledSize.
        /// </summary>
        public Size NativeSize
        {
            get { return _nativeSize; }
        }

        /// <summary>
        /// Gets the size of the scaled device display, including the size of the overlay controls, buttons, etc.
        /// </summary>
        public Size ScaledSize
        {
            get { return _scaledSize; }
        }

        public Size ScreenNativeSize
        {
            // With no screens this falls back to the native size; otherwise it reads the DISPLAY1
            // entry, so DISPLAY1 must be among the registered screens once any is. That entry's
            // Size is 0 by 0 until UpdateScreenDimensions sets it.
            get { return _screens.Count > 0 ? _screens[ScreenClsid.AEECLSID_DISPLAY1].Size : _nativeSize; }
        }

        public SimTarget CurrentTarget
        {
            get { return _currentTarget; }
            set
            {
                // Handlers move from the old target to the new one, so updates from a replaced
                // target stop reaching this control; the new value is dereferenced, so it must not
                // be null.
                if (_currentTarget != null)
                {
                    _currentTarget.PluginPropertyUpdateReceived -= CurrentTargetPluginPropertyUpdateReceived;
                    _currentTarget.TargetStatusUpdated -= CurrentTargetTargetStatusUpdated;
                }
                _currentTarget = value;
                _currentTarget.PluginPropertyUpdateReceived += CurrentTargetPluginPropertyUpdateReceived;
                _currentTarget.TargetStatusUpdated += CurrentTargetTargetStatusUpdated;
            }
        }

        public bool IsFingerPrintEnabled
        {
            get { return _isFingerPrintEnabled; }
            set
            {
                _isFingerPrintEnabled = value;

                // The new value is pushed to each existing TouchScreen; screens added later copy
                // it in AddScreen.
                if (_screens != null)
                {
                    foreach (KeyValuePair<ScreenClsid, ScreenData> p in _screens)
                    {
                        ScreenData sd = p.Value;
                        if (sd.TouchScreen != null)
                        {
                            sd.TouchScreen.IsFingerPrintEnabled = _isFingerPrintEnabled;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the DeviceUserControl class.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public DeviceUserControl()
        {
            InitializeComponent();

            // Delegates are created once so that Invoke calls from other threads reuse them.
            _safeUpdateDeviceScreenDelegate = SafeUpdateDeviceScreen;
            _safeRemoveChild = SafeRemoveChildScreen;

            // This second player, created in code, is the one the proxy, LoadMovie and frame
            // updates use, and BringToFront places it over the designer's player.
            _flashPlayer = new AxShockwaveFlash();
            Controls.Add(_flashPlayer);
            _flashPlayer.Dock = DockStyle.Fill;
            _flashPlayer.Visible = true;
            _flashPlayer.BringToFront();
            _flashPlayer.AllowScriptAccess = "Always";
            _flashPlayer.BackgroundColor = 0x888888;

            _flashPlayerProxy = new FlashPlayerExternalInterfaceProxy(_flashPlayer);
            // Every call the swf makes to the host arrives here first; FlashPlayerFunctionCall
            // logs any exception instead of letting it reach the player.
            _flashPlayerProxy.FunctionCall += FlashPlayerFunctionCall;

            // Only the start of a resize is hooked; the end is detected by the timer tick or by
            // the next frame in SafeUpdateDeviceScreen.
            this.Resize += DeviceUserControl_ResizeStart;
            _rotation = 0;
        }

        /// <summary>
        /// Shared by SendDeviceBitmapToSwf for every PNG encode and not tied to a screen; it is
        /// emptied before each use.
        /// </summary>
        readonly MemoryStream memoryStream = new MemoryStream();

        /// <summary>
        /// Adds the specified screen to the screen collection.
        /// </summary>
        /// <param name="screenClsid">Screen index number corresponding to a AEECLSID_DISPLAY_N value.</param>
        /// <param name="isHidden">Indicates whether or not the screen is hidden from view.</param>
        /// <param name="maximumTouchPoints">The maximum number of touch points that this screen supports.</param>
        public void AddScreen(ScreenClsid screenClsid, bool isHidden, int maximumTouchPoints)
        {
            // A fresh ScreenData with a new TouchScreen is built for the CLSID, so an existing
            // entry for the same CLSID is replaced, not updated. The new panel is stretched,
            // transparent, in front of the swf and sized 0 by 0 until FlashPlayerReady asks the
            // swf for its rectangle.
            OnOutputMessage(new GenericMessageEventArgs(String.Format(
                "AddScreen #{0} isHidden={1} MaximumTouchPoints={2} screen count (before add) = {3}",
                screenClsid, isHidden, maximumTouchPoints, _screens.Count)));

            ScreenData screenData = new ScreenData();


            /// We get spurious errors if the screen number is less than AEECLSID_DISPLAY1 or above our valid range.
            if (screenClsid >= ScreenClsid.AEECLSID_DISPLAY1)
            {
                // Either way the given CLSID is stored unchanged; the else branch differs only by
                // logging a warning first.
                screenData.ScreenClsid = screenClsid;
            }
            else
            {
                /// Assume it's a CLSID for a plug-in
                OnOutputMessage(new GenericMessageEventArgs(String.Format("Warning: ScreenNumber {0} is greater than AVS_SCREEN_3 and less than AEECLISID_DISPLAY1.  Assuming it is a valid CLSID, but may be invalid.", screenClsid)));
                screenData.ScreenClsid = screenClsid; 
            }

            screenData.Location = new Point(0, 0);
            screenData.Size = new Size(0, 0);

            if (screenData.TouchScreen == null)
            {
                screenData.TouchScreen = new TouchScreen(screenData.ScreenClsid, maximumTouchPoints);
                // Touches on the panel reach the host through TouchScreenSendSimulatorStringEvent,
                // which logs them and re-raises the same arguments.
                screenData.TouchScreen.SendSimulatorStringEvent += TouchScreenSendSimulatorStringEvent;
                Controls.Add(screenData.TouchScreen);
            }
            screenData.TouchScreen.TurnOnScreen(false);
            screenData.TouchScreen.SizeMode = PictureBoxSizeMode.StretchImage;
            screenData.TouchScreen.BackColor = Color.Transparent;
            screenData.TouchScreen.Enabled = true;
            screenData.TouchScreen.Visible = !isHidden;
            screenData.TouchScreen.IsFingerPrintEnabled = IsFingerPrintEnabled;
            screenData.TouchScreen.BringToFront();

            // The indexer replaces an entry for an existing CLSID instead of throwing on a
            // duplicate, and the replaced entry's panel is removed and disposed.
            if (_screens.ContainsKey(screenClsid))
            {
                Controls.Remove(_screens[screenClsid].TouchScreen);
                _screens[screenClsid].TouchScreen.Dispose();
            }
            _screens[screenClsid] = screenData;

            // Re-reading the native size and laying out every screen again places the new panel
            // over the swf's display area right away.
            FlashPlayerReady();
        }

        /// <summary>
        /// The native size is read from the swf first, then every registered screen is laid out,
        /// and NativeSizeChanged is raised only when both size reads succeed; an exception is
        /// logged and skips the rest, including the event. Reached from AddScreen and from the
        /// swf's own FlashPlayerReady call.
        /// </summary>
        private void FlashPlayerReady()
        {
            string eventArgMessage;
            try
            {
                // The proxy returns an object; InvariantCulture keeps the conversion independent
                // of the user's locale, so a returned "320" gives 320 everywhere.
                _nativeSize.Height = Convert.ToInt32(
                    _flashPlayerProxy.Call(BrewMpAsLibrary, "NativeHeight", null),
                    System.Globalization.CultureInfo.InvariantCulture);
                _nativeSize.Width = Convert.ToInt32(
                    _flashPlayerProxy.Call(BrewMpAsLibrary, "NativeWidth", null),
                    System.Globalization.CultureInfo.InvariantCulture);

                foreach (KeyValuePair<ScreenClsid, ScreenData> kvp in _screens)
                {
                    ResizeDeviceDisplay(kvp.Key);
                }

                OnNativeSizeChanged(new EventArgs());
            }
            catch (Exception ex)
            {
                eventArgMessage = "Exception in FlashPlayerReady: " + ex.Message;
                OnOutputMessage(new GenericMessageEventArgs(eventArgMessage));
            }
        }

        /// <summary>
        /// Handles simulator string events sent by 'TouchScreen' objects when the display is touched.
        /// 
        /// Note:  This may only correspond to one screen of the device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TouchScreenSendSimulatorStringEvent(object sender, SimulatorStringEventArgs e)
        {
            OnOutputMessage(new GenericMessageEventArgs(String.Format("Touch Event ({0}), \"{1}\"",
                e.EventCode, e.EventString)));

            OnSendSimulatorStringEvent(e);
        }

        public void TurnAllScreensOn(bool on)
        {
            foreach (ScreenClsid screenClsid in _screens.Keys)
            {
                TurnScreenOn(screenClsid, on);
            }
        }

        public void TurnScreenOn(ScreenClsid screenClsid, bool on)
        {
            // Unknown CLSIDs are ignored, and the TouchScreen is only called when its IsOn state
            // differs from the request, so repeating a call changes nothing.
            if (_screens.ContainsKey(screenClsid) && (_screens[screenClsid].TouchScreen.IsOn != on))
            {
                if (on)
                {
                    _screens[screenClsid].TouchScreen.TurnOnScreen(false);
                }
                else
                {
                    _screens[screenClsid].TouchScreen.TurnOffScreen();
                }
            }
        }

        public void HideAllScreens(bool hidden)
        {
            foreach (ScreenClsid screenClsid in _screens.Keys)
            {
                HideScreen(screenClsid, hidden);
            }
        }

        public void HideScreen(ScreenClsid screenClsid, bool hidden)
        {
            if (_screens.ContainsKey(screenClsid))
            {
                // Before a screen is shown it is laid out again, so it appears at the swf's
                // current rectangle rather than the one stored when it was hidden.
                if (!hidden)
                {
                    ResizeDeviceDisplay(screenClsid);
                }
                _screens[screenClsid].TouchScreen.Visible = !hidden;
            }
        }


        /// <summary>
        /// Each Resize event restarts the cycle: any running timer is stopped, and unless the menu
        /// already renders into the swf, frames are switched into the swf and a 1000 ms timer is
        /// started to switch them back.
        /// </summary>
        void DeviceUserControl_ResizeStart(object sender, EventArgs e)
        {
            if (_resizingTimer != null)
            {
                _resizingTimer.Stop();
                _resizingTimer = null;
            }

            System.Diagnostics.Trace.WriteLine("");
            System.Diagnostics.Trace.WriteLine("-DeviceUserControl_ResizeStart-_renderScreenInSwf=" + _menuRenderScreenInSwf);
            
            if (!_menuRenderScreenInSwf)
            {
                _resizingTimer = new System.Windows.Forms.Timer();
                _resizingTimer.Interval = 1000;
                _resizingTimer.Start();
                // Attaching Tick after Start still catches the first tick, because WinForms timer
                // ticks are delivered through the message loop after this handler returns.
                _resizingTimer.Tick += ResizeTimerTick;

                _isResizingSwf = true;
                _lastResizeTicks = DateTime.Now.Ticks;
                // Sends the TouchScreens behind the player and pushes each screen's current frame
                // into the swf; the next line sends the DISPLAY1 frame once more.
                SwitchRenderScreenDestination(true);
                SendDeviceBitmapToSwf();
            }
        }

        public void ResizeTimerTick(object sender, EventArgs eArgs)
        {
            // Each tick tries to end the resize; the timer keeps ticking every 1000 ms until
            // DeviceUserControl_ResizeStop succeeds and stops it.
            DeviceUserControl_ResizeStop();
        }

        private void DeviceUserControl_ResizeStop()
        {
            System.Diagnostics.Trace.WriteLine("-DeviceUserControl_ResizeStop-_renderScreenInSwf=" + _menuRenderScreenInSwf);
            System.Diagnostics.Trace.WriteLine("");
            // The resize ends only when more than _resizingSwfDuration ticks have passed since the
            // last Resize event: with last = 1,000,000, now = 1,000,150 ends it and now =
            // 1,000,050 does not. Ending moves rendering back to the TouchScreens and drops the
            // timer.
            if (_lastResizeTicks + _resizingSwfDuration < System.DateTime.Now.Ticks)
            {
                _isResizingSwf = false;
                SwitchRenderScreenDestination(false);
                if (_resizingTimer != null)
                {
                    _resizingTimer.Stop();
                    _resizingTimer = null;
                }
            }
        }

        public bool LoadDevice(ProfileManagement.Core.DeviceProfile profile)
        {
            // Every screen is torn down before the new swf loads: its bitmap and image are
            // disposed and its TouchScreen is removed and disposed on the UI thread. Then the
            // dictionary is replaced and the rotation reset, so screens exist again only after new
            // AddScreen calls.
            if (_screens != null)
            {
                foreach (KeyValuePair<ScreenClsid, ScreenData> kvp in _screens)
                {
                    ScreenData sd = kvp.Value;
                    if (sd.BrewDeviceBitmap != null)
                    {
                        sd.BrewDeviceBitmap.Dispose();
                        sd.BrewDeviceBitmap = null;
                    }
                    if (sd.TouchScreen.Image != null)
                    {
                        sd.TouchScreen.Image.Dispose();
                        sd.TouchScreen.Image = null;
                    }

                    if (InvokeRequired)
                    {
                        // We use Invoke (rather than BeginInvoke) because we need to fully dispose of the _touchScreen
                        // before we reuse it.
                        Invoke(_safeRemoveChild, sd.TouchScreen);
                    }
                    else
                    {
                        Controls.Remove(sd.TouchScreen);
                        sd.TouchScreen.Dispose();
                    }
                    sd.TouchScreen = null;
                }

                _screens = new Dictionary<ScreenClsid, ScreenData>();
            }
            _rotation = 0;

            try
            {
                if (profile == null)
                {
                    _flashPlayer.LoadMovie(0, null);
                }
                else
                {
                    _flashPlayer.LoadMovie(0, profile.SwfFilePath);
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show("Exception in _flashPlayer.LoadMovie:\n" + exc.Message);
                return false;
            }
            // A load failure is shown in a message box and returns false.
            return true;
        }

        /// <summary>
        /// Runs on the UI thread through Invoke from LoadDevice. The panel is removed from Controls
        /// only when it has no image, which LoadDevice ensures by clearing Image first, and it is
        /// disposed in every case.
        /// </summary>
        private void SafeRemoveChildScreen(TouchScreen screen)
        {
            if (screen.Image == null)
            {
                Controls.Remove(screen);
            }
            screen.Dispose();
        }

        /// <summary>
        /// Dispatching is wrapped so that a parse or lookup error in any swf call is logged with
        /// the function name and the full call text instead of propagating into the player.
        /// </summary>
        private void FlashPlayerFunctionCall(object sender, FlashPlayerExternalInterfaceEventArgs e)
        {
            try
            {
                DispatchFlashPlayerFunctionCall(sender, e);
            }
            catch (Exception ex)
            {
                string msg = "Exception in FlashPlayerFunctionCall " + e.FunctionCall.FunctionName + ": " + ex.Message + "\nFunction call=" + e.FunctionCall.ToString();
                OnOutputMessage(new GenericMessageEventArgs(msg));
            }
        }

        /// <summary>
        /// Parses "pluginId;methodId;arguments" with the plug-in ID in hexadecimal: "1A2B;3;x=1"
        /// gives ID 0x1A2B = 6699, method 3 and arguments "x=1", and the trimmed proxy result is
        /// returned. The ID is recorded even when no method follows, and an empty string comes back
        /// when there is no method, no target or a parse error.
        /// </summary>
        private string PluginProxyInvoke(string key)
        {            

            string[] values = key.Split(';');
            // String.Split returns at least one element for any input, so this test holds for
            // every key.
            if (values.Length >= 1)
            {
                try
                {
                    uint pluginID = Convert.ToUInt32(values[0], 16);

                    if (_plugInIDs.Contains(pluginID) == false)
                    {
                        _plugInIDs.Add(pluginID);
                    }

                    int methodID = -1;
                    if (values.Length >= 2)
                    {
                        methodID = int.Parse(values[1]);
                    }

                    string arguments = string.Empty;
                    if (values.Length >= 3)
                    {
                        // Only the third segment is taken, so arguments containing ';' are cut
                        // there: "1;2;a;b" passes "a".
                        arguments = values[2];
                    }

                    // Any methodID below 0, including the -1 default used when no method is given,
                    // skips the call.
                    if (_currentTarget != null && methodID >= 0)
                    {
                        return _currentTarget.InvokeProxy(pluginID, (uint)methodID, arguments).Trim();
                    }
                }
                catch (Exception ex)
                {
                    OnOutputMessage(new GenericMessageEventArgs("PluginProxyInvoke Invalid pluginID:" + values[0] + " " + ex.Message));
                    return string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Names are matched exactly and case-sensitively, and arguments are parsed from their
        /// ToString forms, so a missing or malformed argument throws into FlashPlayerFunctionCall's
        /// catch. Only AddScreen and PluginProxyInvoke set e.Result.
        /// </summary>
        private void DispatchFlashPlayerFunctionCall(object sender, FlashPlayerExternalInterfaceEventArgs e)
        {
            if (e.FunctionCall.FunctionName == "AddScreen")
            {
                // Arguments:  screenNum, hideIt, maximumTouchPoints
                int screenNum = int.Parse(e.FunctionCall.Arguments[0].ToString());
                bool isHidden = Boolean.Parse(e.FunctionCall.Arguments[1].ToString());
                int maximumTouchPoints = int.Parse(e.FunctionCall.Arguments[2].ToString());

                // The number goes through ScreenClsidFromScreenNumber, which maps any value other
                // than the four display values onto DISPLAY1 with a log line; the original number
                // is what the swf gets back.
                AddScreen(ScreenClsidFromScreenNumber(screenNum), isHidden, maximumTouchPoints);
                e.Result = screenNum;
            }
            else if (e.FunctionCall.FunctionName == "PluginProxyInvoke")
            {
                string pluginIDMethodIDArguments = e.FunctionCall.Arguments[0].ToString();

                e.Result = PluginProxyInvoke(pluginIDMethodIDArguments);
            }
            else if (e.FunctionCall.FunctionName == "SendDeviceEvent")
            {
                HandleSendDeviceEvent(e);
            }
            else if (e.FunctionCall.FunctionName == "HideScreen")
            {
                int screenNum = int.Parse(e.FunctionCall.Arguments[0].ToString());
                bool hidden = Boolean.Parse(e.FunctionCall.Arguments[1].ToString());
                HideScreen(ScreenClsidFromScreenNumber(screenNum), hidden);
            }
            else if (e.FunctionCall.FunctionName == "SendBrewEvent")
            {
                // These three names only show a message box pointing to SendDeviceEvent; nothing
                // is forwarded.
                MessageBox.Show("Removed: '" + e.FunctionCall.FunctionName + "' use 'SendDeviceEvent'");
            }
            else if (e.FunctionCall.FunctionName == "SendBrewStringEvent")
            {
                MessageBox.Show("Removed: '" + e.FunctionCall.FunctionName + "' use 'SendDeviceEvent'");
            }
            else if (e.FunctionCall.FunctionName == "SendSimulatorStringEvent")
            {
                MessageBox.Show("Removed: '" + e.FunctionCall.FunctionName + "' use 'SendDeviceEvent'");
            }
            else if (e.FunctionCall.FunctionName == "OverlayOn")
            {
                // Turning the overlay on brings the TouchScreens back in front and lays them out
                // again only when neither a resize nor the menu setting keeps frames in the swf;
                // turning it off moves rendering into the swf. While it is off,
                // SafeUpdateDeviceScreen sends each new frame to the swf.
                bool overlayOn = Boolean.Parse(e.FunctionCall.Arguments[0].ToString());
                _isOverlayOn = overlayOn;
                if (overlayOn)
                {                    
                    if ((!_isResizingSwf) && (!_menuRenderScreenInSwf))
                    {
                        // overlayOn is true here, so this is SwitchRenderScreenDestination(false).
                        SwitchRenderScreenDestination(!overlayOn);
                        ResizeDeviceDisplays();
                    }
                }
                else
                {
                    SwitchRenderScreenDestination(!overlayOn);
                }
            }
            else if (e.FunctionCall.FunctionName == "Resize")
            {
                // Logs the local time with zero-padded milliseconds, so 7 ms prints as 007, before
                // laying out all screens again.
                string traceStr = System.DateTime.Now.ToLongTimeString() + "+" + System.DateTime.Now.Millisecond.ToString("D3") + "ms:" + "Resize";
                System.Diagnostics.Trace.WriteLine(traceStr);                
                ResizeDeviceDisplays();
            }
            else if (e.FunctionCall.FunctionName == "Trace")
            {
                // Joins all arguments with commas: a, b and c give "a,b,c". With no arguments the
                // loop is skipped, i stays 0 and 0 < 0 fails, so only the prefix is written.
                string traceStr = System.DateTime.Now.ToLongTimeString() + "+" + System.DateTime.Now.Millisecond.ToString("D3") + "ms:" + "[Flex]Trace ";
                int i;
                for (i = 0; i < e.FunctionCall.Arguments.Count - 1; i++)
                {
                    traceStr += e.FunctionCall.Arguments[i].ToString() + ",";
                }
                if (i < e.FunctionCall.Arguments.Count)
                {
                    traceStr += e.FunctionCall.Arguments[i].ToString();
                }
                System.Diagnostics.Trace.WriteLine(traceStr);
            }
            else if (e.FunctionCall.FunctionName == "FlashPlayerReady")
            {
                // Lets the swf trigger the same native-size read and layout that AddScreen runs.
                FlashPlayerReady();
            }
            else
            {
                // Unknown names are only logged, and e.Result is not set.
                OnOutputMessage(new GenericMessageEventArgs(String.Format("Unhandled function call: {0}",
                    e.FunctionCall.FunctionName)));
            }
        }

        /// <summary>
        /// Arguments are (eventCode, value); a value that arrives as a string goes to
        /// HandleSendStringEvent, any other type is parsed as an integer from its text.
        /// </summary>
        private void HandleSendDeviceEvent(FlashPlayerExternalInterfaceEventArgs e)
        {
            int eventCode = int.Parse(e.FunctionCall.Arguments[0].ToString());
            if (e.FunctionCall.Arguments[1].GetType() == typeof(string))
            {
                HandleSendStringEvent(e);
            }
            else
            {
                int msg = int.Parse(e.FunctionCall.Arguments[1].ToString());
                OnOutputMessage(new GenericMessageEventArgs(String.Format("SendDeviceEvent eventCode={0}, value={1}",
                    eventCode, msg)));

                switch (eventCode)
                {
                    // A press raises EVT_KEY_PRESS and then EVT_KEY with the same key value, in
                    // that order; a release raises only EVT_KEY_RELEASE.
                    case EVT_KEY_PRESS:
                        OnSendBrewEvent(new BrewEventArgs(EVT_KEY_PRESS, msg));
                        OnSendBrewEvent(new BrewEventArgs(EVT_KEY, msg));
                        break;

                    case EVT_KEY_RELEASE:
                        OnSendBrewEvent(new BrewEventArgs(EVT_KEY_RELEASE, msg));
                        break;

                    // Simulator Event Screen Rotate
                    case 1290:   // SIM_SIMULATOR_EVT_SCREEN_ROTATE=0x050A
                        OnSendBrewEvent(new BrewEventArgs(eventCode, msg));   // msg = 0, 1, 2, 3.  Each one represents a Screen Rotation degree

                        // Only 0 to 3 are quarter turns (0, 90, 180, 270 degrees), and any other
                        // value falls back to 0. As on the rotate-string path, _rotation takes
                        // the new angle first, and the static-image step is given both angles.
                        int newRotation = (msg >= 0 && msg <= 3) ? msg * 90 : 0;
                        // With msg 3 the new angle is 270; coming from 90, RotateStaticImages
                        // turns each image by (360 + 270 - 90) % 360 = 180.
                        int lastRotation = _rotation;
                        _rotation = newRotation;
                        RotateStaticImages(newRotation, lastRotation);
                        
                        // Screens are laid out again so their rectangles are re-read from the swf
                        // after the rotation.
                        ResizeDeviceDisplays();
                        break;

                    // Unknown codes show a message box and are then still forwarded to the target
                    // unchanged.
                    default:
                        MessageBox.Show("Received unknown eventCode=" + eventCode, "HandleSendDeviceEvent");
                        OnSendBrewEvent(new BrewEventArgs(eventCode, msg)); 
                        break;
                }
            }
        }

        /// <summary>
        /// The value is a comma-separated list of name=value pairs, split only on ',' and '=', so a
        /// value cannot contain either character.
        /// </summary>
        private void HandleSendStringEvent(FlashPlayerExternalInterfaceEventArgs e)
        {
            int eventCode = int.Parse(e.FunctionCall.Arguments[0].ToString());
            string msg = e.FunctionCall.Arguments[1].ToString();
            OnOutputMessage(new GenericMessageEventArgs(String.Format("SendSimulatorStringEvent eventCode={0} value=\"{1}\"",
                eventCode, msg)));

            char[] separators = { ',' };
            char[] equalSeparators = { '=' };
            string[] values = msg.Split(separators);

            switch (eventCode)
            {
                //SIMULATOR_EVT_SCREEN_HIDE = 17332381,
                case 17332381:
                    // Parses for example "screenNumber=2,hidden=true". Names are lower-cased but
                    // not trimmed, so " hidden=true" with a leading space falls to the default
                    // branch, and fields not given keep the defaults of screen 1 and shown.
                    bool hidden = false;
                    int screenNumber = 1;
                    foreach (string value in values)
                    {
                        try
                        {
                            string[] tokens = value.Split(equalSeparators);
                            // For a pair without '=' there is no tokens[1], so reading it throws
                            // and the catch logs the error; the remaining pairs are still read.
                            switch (tokens[0].ToLower())
                            {
                                case "screennumber":
                                    screenNumber = int.Parse(tokens[1]);
                                    break;
                                case "hidden":
                                    hidden = Boolean.Parse(tokens[1]);
                                    break;
                                default:
                                    System.Diagnostics.Trace.WriteLine("Unexpected Name/Value in HandleSendSimulatorStringEvent: name=\"" + tokens[0] + "\" value=\"" + tokens[1]);
                                    break;
                            }

                            // Screen Resizing/Newly-Revealed Screen Triggers Resize
                            ResizeDeviceDisplays();
                        }
                        catch (Exception ex)
                        {
                            string eventArgMessage = "Exception in HandleSendSimulatorStringEvent: " + ex.Message;
                            OnOutputMessage(new GenericMessageEventArgs(eventArgMessage));
                        }
                    }
                    // Runs once after all pairs, using the last value seen for each name; layout
                    // was already refreshed once per pair inside the loop, and HideScreen lays out
                    // again only when showing.
                    HideScreen(ScreenClsidFromScreenNumber(screenNumber), hidden);
                    break;

                // Screen rotation
                case 1290:
                    // Rotation strings are not forwarded as they arrive; HandleSimEvtScreenRotate
                    // raises a rebuilt 1290 event instead.
                    HandleSimEvtScreenRotate(eventCode, msg);
                    
                    break;
                default:
                    // Any other string code passes straight through to the host as
                    // SimulatorStringEventArgs.
                    OnSendSimulatorStringEvent(new SimulatorStringEventArgs(eventCode, msg));
                    break;
            }
        }

        /// <summary>
        /// Reads pairs such as "angle=90,isSwfRotatingOnScreen=true", with keys trimmed and
        /// lower-cased and unknown keys ignored. If isSwfRotatingOnScreen is true, _rotation takes
        /// the angle and existing images are turned by the difference; otherwise _rotation becomes
        /// 0 and images are left as they are. In both cases the target receives code 1290 with only
        /// "angle=N", and the screens are laid out again.
        /// </summary>
        private void HandleSimEvtScreenRotate(int eventCode, string msg)
        {
            char[] separators = { ',' };
            char[] equalSeparators = { '=' };
            string[] values = msg.Split(separators);

            int angle = 0;
            bool isSwfRotated = false;
            foreach (string value in values)
            {
                try
                {
                    string[] tokens = value.Split(equalSeparators);
                    switch (tokens[0].Trim().ToLower())
                    {
                        case Angle:
                            angle = int.Parse(tokens[1]);
                            break;
                        case IsSwfRotatingOnScreen:
                            isSwfRotated = Boolean.Parse(tokens[1]);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    string eventArgMessage = "Exception in 'HandleSimEvtScreenRotate':  " + ex.Message;
                    OnOutputMessage(new GenericMessageEventArgs(eventArgMessage));
                }
            }

            // Quarter-turn index used only in the log line: 270 gives 3, and 450 gives (450 % 360)
            // / 90 = 1.
            int keyCode = (angle % 360) / 90;
            int lastRotation = _rotation;

            if (isSwfRotated)
            {
                // The angle is stored without reduction, so 450 stays 450; RotateStaticImages
                // reduces the difference modulo 360, giving (360 + 450 - 0) % 360 = 90 from 0.
                _rotation = angle;
                RotateStaticImages(angle, lastRotation);
            }
            else
            {
                _rotation = 0;                
            }

            string traceStr = "Rotate: angle={0}, isSwfRotated={1}, rotation={2}, keyCode={3}";
            OnOutputMessage(new GenericMessageEventArgs(String.Format(traceStr, angle, isSwfRotated.ToString(), _rotation, keyCode)));

            // Only the angle is forwarded, not the isSwfRotatingOnScreen flag.
            OnSendSimulatorStringEvent(new SimulatorStringEventArgs(1290, "angle=" + angle));

            ResizeDeviceDisplays();
            // Screen Resizing/Newly-Revealed Screen Triggers Resize
        }

        private void ResizeDeviceDisplays()
        {
            // Enumerating the dictionary while ResizeDeviceDisplay runs is allowed, because that
            // path never adds or removes keys.
            foreach (KeyValuePair<ScreenClsid, ScreenData> kvp in _screens)
            {
                ResizeDeviceDisplay(kvp.Key);
            }
        }

        /// <summary>
        /// Resizes the device display.
        /// </summary>
        /// <param name="screenClsid">The screen whose display is resized.</param>
        private void ResizeDeviceDisplay(ScreenClsid screenClsid)
        {
            // Each call also refreshes the shared _scaledSize from the swf, so the last screen
            // laid out leaves the current value. The rectangle comes back as an ArrayList of left,
            // top, right and bottom: 10, 20, 250, 340 gives a 240 by 320 panel at (10, 20) before
            // the offsets in UpdateScreenDimensions. Any other result is logged and the panel
            // stays where it was, and exceptions are logged rather than thrown.
            string eventArgMessage;
            object result;
            ArrayList reader;

            try
            {
                _scaledSize.Height = Convert.ToInt32(
                    _flashPlayerProxy.Call(BrewMpAsLibrary, "ScaledHeight", null),
                    System.Globalization.CultureInfo.InvariantCulture);
                _scaledSize.Width = Convert.ToInt32(
                    _flashPlayerProxy.Call(BrewMpAsLibrary, "ScaledWidth", null),
                    System.Globalization.CultureInfo.InvariantCulture);

                string args = "screenNum=" + ScreenNumberFromScreenClsid(screenClsid);
                result = _flashPlayerProxy.Call(BrewMpAsLibrary, "GetScreenCoordinates", args);
                reader = result as ArrayList;
                if (reader != null)
                {
                    int x = Convert.ToInt32(reader[0], System.Globalization.CultureInfo.InvariantCulture);
                    int y = Convert.ToInt32(reader[1], System.Globalization.CultureInfo.InvariantCulture);
                    int right = Convert.ToInt32(reader[2], System.Globalization.CultureInfo.InvariantCulture);
                    int bottom = Convert.ToInt32(reader[3], System.Globalization.CultureInfo.InvariantCulture);

                    int w = right - x;
                    int h = bottom - y;

                    System.Diagnostics.Trace.WriteLine("GetScreenCoordinates left=" + x + " top=" + y + " right=" + right + " bottom=" + bottom + " w=" + w + " h=" + h);
                    UpdateScreenDimensions(screenClsid, x, y, w, h);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("GetScreenCoordinates #" + screenClsid + " returned '" + (result as string) + "'.");
                }
            }
            catch (Exception ex)
            {
                eventArgMessage = "Exception in ResizeDeviceDisplay: " + ex.Message;
                OnOutputMessage(new GenericMessageEventArgs(eventArgMessage));
            }
        }

        /// <summary>
        /// DISPLAY1 to DISPLAY4 pass through as their integer values, which is the screenNum the
        /// swf expects; any other CLSID is logged and mapped to DISPLAY1's number.
        /// </summary>
        private int ScreenNumberFromScreenClsid(ScreenClsid screenClsid)
        {
            switch (screenClsid)
            {
                case ScreenClsid.AEECLSID_DISPLAY1:
                case ScreenClsid.AEECLSID_DISPLAY2:
                case ScreenClsid.AEECLSID_DISPLAY3:
                case ScreenClsid.AEECLSID_DISPLAY4:
                    return (int)screenClsid;

                default:
                    OnOutputMessage(new GenericMessageEventArgs(String.Format("Invalid screen # '{0}' in ScreenNumberFromScreenClsid, using AEECLSID_DISPLAY1.", screenClsid)));
                    return (int)ScreenClsid.AEECLSID_DISPLAY1;
            }
        }

        /// <summary>
        /// Inverse of ScreenNumberFromScreenClsid: a number equal to one of the four display values
        /// is cast back and anything else becomes DISPLAY1 with a log line, so swf calls can only
        /// address those four screens.
        /// </summary>
        private ScreenClsid ScreenClsidFromScreenNumber(int screenNumber)
        {
            switch (screenNumber)
            {
                case (int)ScreenClsid.AEECLSID_DISPLAY1:
                case (int)ScreenClsid.AEECLSID_DISPLAY2:
                case (int)ScreenClsid.AEECLSID_DISPLAY3:
                case (int)ScreenClsid.AEECLSID_DISPLAY4:
                    return (ScreenClsid)screenNumber;

                default:
                    OnOutputMessage(new GenericMessageEventArgs(String.Format("Invalid screen # '{0}' in ScreenClsidFromScreenNumber, using AEECLSID_DISPLAY1.", screenNumber)));
                    return ScreenClsid.AEECLSID_DISPLAY1;
            }
        }

        private void UpdateScreenDimensions(ScreenClsid screenClsid, int x, int y, int width, int height)
        {
            string eventArgMessage;
            try
            {
                if (_screens.ContainsKey(screenClsid))
                {
                    ScreenData screenData = _screens[screenClsid];

                    // Panels are moved one pixel down, and also one pixel right when the
                    // TouchScreen is turned 90 or 270 degrees: x=10, y=20 lands at (11, 21) at
                    // rotation 90 and at (10, 21) at rotation 0. The stored Location includes this
                    // offset, and width and height are used unchanged. Unknown CLSIDs are ignored.
                    int offsetX = screenData.TouchScreen.Rotation == 90 || screenData.TouchScreen.Rotation == 270
                        ? 1
                        : 0;
                    int offsetY = 1;

                    screenData.TouchScreen.Location = new Point(x + offsetX, y + offsetY);
                    screenData.TouchScreen.Width = width;
                    screenData.TouchScreen.Height = height;
                    screenData.Location = screenData.TouchScreen.Location;
                    screenData.Size = new Size(width, height);
                    System.Diagnostics.Trace.WriteLine("UpdateScreenDimensions() _touchScreen #" + screenClsid + " rotation=" + _rotation + " x=" + x + " y=" + y + " w=" + width + " h=" + height);
                }
            }
            catch (Exception ex)
            {
                eventArgMessage = "Exception in UpdateScreenDimensions: " + ex.Message;
                OnOutputMessage(new GenericMessageEventArgs(eventArgMessage));
            }
        }

        /// <summary>
        /// Entry point for frames from any thread. Invoke, not BeginInvoke, blocks the caller until
        /// the UI thread has run SafeUpdateDeviceScreen, so any copy of the pixel array into the
        /// bitmap is done by the time this returns.
        /// </summary>
        public void UpdateDeviceScreen(ScreenUpdateEventArgs eventArg)
        {
            if (eventArg == null)
            {
                System.Diagnostics.Trace.WriteLine("Warning: eventArg is NULL in UpdateDeviceScreen() ");
                return;
            }
            // The trace reads BitArray.Length, so a non-null eventArg must carry a pixel array.
            System.Diagnostics.Trace.WriteLine($"UpdateDeviceScreen: w={eventArg.Width} h={eventArg.Height} #byte={eventArg.BitArray.Length} ScreenClsId={eventArg.ScreenClsid}");

            if (InvokeRequired)
            {
                Invoke(_safeUpdateDeviceScreenDelegate, eventArg);
            }
            else
            {
                SafeUpdateDeviceScreen(eventArg);
            }
        }

        /// <summary>
        /// When calling RotateFlip() on a static image we need to call it for all possible angle combinations.
        /// Otherwise the image will be blank a later time when we attempt to apply a RotateFlip, 
        /// because SwfSyncEventHandler will not be reexecuted on the same image 'static' image that was previously retrieved with 'getStaticImage()'.
        /// 
        /// The new idea here is to rotate/flip all previous 'static' images, so that we are in a consistent state.
        /// </summary>
        /// <param name="oldAngle"></param>
        /// <param name="newAngle"></param>
        private void RotateStaticImages(int newAngle, int oldAngle)
        {
            // The needed turn is the angle difference reduced modulo 360: new 0 from old 270 gives
            // (360 + 0 - 270) % 360 = 90, and new 90 from old 180 gives 270. A difference of 0
            // returns at once, and one that is not a quarter turn, or negative because the old
            // angle exceeds the new by more than 360, is only traced.
            int angleDelta = ((360 + newAngle) - oldAngle) % 360;
            switch (angleDelta)
            {
                case 0:
                case 90:
                case 180:
                case 270:
                    if (angleDelta == 0) { return; }
                    // Keys are copied to an array first, so the loop does not enumerate the
                    // dictionary while SendDeviceBitmapToSwf runs for each screen.
                    ScreenClsid[] keys = new ScreenClsid[_screens.Count];
                    int j = 0;
                    foreach (KeyValuePair<ScreenClsid, ScreenData> entry in _screens)
                    {
                        keys[j++] = entry.Key;
                    }

                    foreach (ScreenClsid screenClsid in keys)
                    {
                        TouchScreen touchScreen = _screens[screenClsid].TouchScreen;
                        // Both rotate paths have set _rotation to the new angle by now.
                        touchScreen.Rotation = _rotation;

                        RotateFlipType rotateFlipType = RotateFlipType.RotateNoneFlipNone;
                        if (angleDelta == 90) { rotateFlipType = RotateFlipType.Rotate90FlipNone; }
                        else if (angleDelta == 180) { rotateFlipType = RotateFlipType.Rotate180FlipNone; }
                        else if (angleDelta == 270) { rotateFlipType = RotateFlipType.Rotate270FlipNone; }

                        // When Image is the same object as BrewDeviceBitmap, as
                        // SafeUpdateDeviceScreen and DisplaybitmapOnScreen leave them, this also
                        // turns the bitmap that SendDeviceBitmapToSwf reads next.
                        if (touchScreen.Image != null)
                        {
                            touchScreen.Image.RotateFlip(rotateFlipType);
                        }

                        SendDeviceBitmapToSwf(screenClsid);
                    }

                    break;

                default:
                    System.Diagnostics.Trace.WriteLine("Invalid angles in RotateStaticImages() newAngle=" + newAngle + ", oldAngle=" + oldAngle);
                    break;
            }
        }

        /// <summary>
        /// Displays the specified bitmap on the first touch screen 'display'.
        /// 
        /// This is useful for testing alpha channels, and screen shots.
        /// </summary>
        /// <param name="bitmap">The 'Bitmap' to display.</param>
        public void DisplaybitmapOnScreen(Bitmap bitmap)
        {
            // Targets DISPLAY1, so that entry must exist once any screen is registered; with no
            // screens nothing happens.
            if (_screens.Count > 0)
            {
                var screenData = _screens[ScreenClsid.AEECLSID_DISPLAY1];
                TouchScreen touchScreen = screenData.TouchScreen;

                // The displayed image is a copy, so the caller keeps ownership of the bitmap
                // passed in. The replaced image and device bitmap are disposed once replaced.
                Image previousImage = touchScreen.Image;
                Bitmap previousBitmap = screenData.BrewDeviceBitmap;
                using (Image clone = (Image)bitmap.Clone())
                {
                    touchScreen.Image = new Bitmap(clone);
                }

                // Image and BrewDeviceBitmap now share one bitmap, so a later frame or rotation
                // acts on both.
                screenData.BrewDeviceBitmap = (Bitmap)touchScreen.Image;
                if (previousImage != null)
                {
                    previousImage.Dispose();
                }
                if (previousBitmap != null)
                {
                    previousBitmap.Dispose();
                }
            }
        }

        /// <summary>
        /// Frames for unregistered CLSIDs are dropped. Otherwise the pixel array is copied into a
        /// reused or newly sized 32bpp bitmap and turned by the difference between the control's
        /// rotation and the frame's. The bitmap is stored as both the panel image and
        /// BrewDeviceBitmap, then sent into the swf when frames render there.
        /// </summary>
        private void SafeUpdateDeviceScreen(ScreenUpdateEventArgs args)
        {
            if (args != null)
            {
                lock (args)
                {
                    if (_screens == null || _screens.ContainsKey(args.ScreenClsid) == false)
                    {
                        return;
                    }
                    Bitmap deviceBitmap = _screens[args.ScreenClsid].BrewDeviceBitmap;

                    PixelFormat pixelFormat = PixelFormat.Format32bppRgb;
                    // _rotation 90 with frame rotation 0 gives 90, and _rotation 0 with frame
                    // rotation 90 gives (360 + 0 - 90) % 360 = 270. A value that is not a multiple
                    // of 90 matches neither branch below, and the previous bitmap is stored again.
                    int actualRotation = (360 + _rotation - args.Rotation) % 360;

                    if (actualRotation == 0 || actualRotation == 180)
                    {
                        // The bitmap is reused when its size already matches, so a steady stream
                        // of same-sized frames allocates nothing new.
                        if (deviceBitmap == null || deviceBitmap.Width != args.Width || deviceBitmap.Height != args.Height)
                        {
                            if (deviceBitmap != null)
                            {
                                deviceBitmap.Dispose();
                            }
                            deviceBitmap = new System.Drawing.Bitmap(args.Width, args.Height, pixelFormat);
                        }

                        // Get a pointer to the array passed to the function
                        BitmapData bmd = deviceBitmap.LockBits(new Rectangle(0, 0, deviceBitmap.Width, deviceBitmap.Height),
                            System.Drawing.Imaging.ImageLockMode.ReadWrite, pixelFormat);

                        // Copy the array data passed to the pointer location of the locked bitmap 
                        System.Runtime.InteropServices.Marshal.Copy(args.BitArray, 0, bmd.Scan0, bmd.Stride * bmd.Height);

                        // Unlock the bitmap
                        deviceBitmap.UnlockBits(bmd);

                        // The copy above takes Stride times Height bytes, 960 × 320 = 307,200 for
                        // a 240 by 320 frame at 4 bytes a pixel, so BitArray must hold at least
                        // that many bytes in top-down rows. A 180 result is then flipped in place.
                        if (actualRotation == 180)
                        {
                            deviceBitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        }
                    }

                    if (actualRotation == 90 || actualRotation == 270)
                    {
                        // For quarter turns the bitmap is kept in the turned shape, Height by
                        // Width, for example 320 by 240 for a 240 by 320 frame.
                        if (deviceBitmap == null || deviceBitmap.Width != args.Height || deviceBitmap.Height != args.Width)
                        {
                            if (deviceBitmap != null)
                            {
                                deviceBitmap.Dispose();
                            }
                            deviceBitmap = new System.Drawing.Bitmap(args.Height, args.Width, pixelFormat);
                        }

                        // Turning it 90 degrees first gives the frame's own Width by Height shape,
                        // so the raw rows copy in directly; the final turn below puts it back into
                        // the turned shape.
                        deviceBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);

                        // Get a pointer to the array passed to the function
                        BitmapData bmd = deviceBitmap.LockBits(new Rectangle(0, 0, deviceBitmap.Width, deviceBitmap.Height),
                            System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                        // Copy the array data passed to the pointer location of the locked bitmap 
                        System.Runtime.InteropServices.Marshal.Copy(args.BitArray, 0, bmd.Scan0, bmd.Stride * bmd.Height);

                        // Unlock the bitmap
                        deviceBitmap.UnlockBits(bmd);

                        if (actualRotation == 90)
                        {
                            deviceBitmap.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        }
                        else if (actualRotation == 270)
                        {
                            deviceBitmap.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        }
                    }

                    if (_screens.ContainsKey(args.ScreenClsid))
                    {
                        ScreenData screenData = _screens[args.ScreenClsid];
                        screenData.TouchScreen.Image = deviceBitmap;
                        screenData.BrewDeviceBitmap = deviceBitmap;
                    }
                }

                // Outside the lock, frames go into the swf when the menu renders there, during a
                // resize, or while the overlay is off. During a resize each frame also tries to
                // end it, which succeeds once more than 100 ticks have passed since the last
                // Resize event.
                if (_menuRenderScreenInSwf || _isResizingSwf || !_isOverlayOn)
                {
                    SendDeviceBitmapToSwf(args.ScreenClsid);

                    if (_isResizingSwf)
                    {
                        DeviceUserControl_ResizeStop();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the scaled version of the _deviceBitmap object to the flash player for overlay display purposes.
        /// </summary>
        public void SendDeviceBitmapToSwf()
        {
            // Sends only the DISPLAY1 frame.
            SendDeviceBitmapToSwf(ScreenClsid.AEECLSID_DISPLAY1);
        }

        /// <summary>
        /// Sends the scaled version of the _deviceBitmap object to the flash player for overlay display purposes.
        /// </summary>
        /// <param name="screenClsid">Screen number of the bitmap to send.</param>
        public void SendDeviceBitmapToSwf(ScreenClsid screenClsid)
        {
            // Nothing is sent for an unknown screen or for one that has not received a frame yet.
            if (_screens == null || !_screens.ContainsKey(screenClsid) || _screens[screenClsid].BrewDeviceBitmap == null)
            {
                return;
            }

            Bitmap bitmap = _screens[screenClsid].BrewDeviceBitmap;

            // t0 to t4 split the work into the stream reset, the copy, turn and PNG encode, the
            // base64 conversion and the proxy call; the trace line lists those four deltas and
            // their total in Environment.TickCount milliseconds.
            int t0 = System.Environment.TickCount;

            // Seek and SetLength(0) empty the shared stream, so ToArray below returns only this
            // PNG.
            memoryStream.Seek(0, SeekOrigin.Begin);
            memoryStream.SetLength(0);
            int t1 = System.Environment.TickCount;

            System.Diagnostics.Trace.WriteLine("SendDeviceBitmapToSwf - rotation=" + _rotation);
            // Works on a copy, so BrewDeviceBitmap and the panel image keep their orientation. The
            // copy is turned back against _rotation: 90 uses Rotate270, 270 uses Rotate90, 180
            // uses Rotate180, and any other value is sent unturned.
            Bitmap rotatedImage = new Bitmap(bitmap);
            switch (_rotation)
            {
                case 90:
                    rotatedImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    break;
                case 180:
                    rotatedImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    break;
                case 270:
                    rotatedImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                    break;
            }

            // A screen that is off still sends a PNG of the same size, cleared to transparent.
            if (_screens[screenClsid].TouchScreen.IsOn)
            {
                rotatedImage.Save(memoryStream, ImageFormat.Png);
            }
            else
            {
                Bitmap blankImage = new Bitmap(rotatedImage);
                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(blankImage);
                g.Clear(Color.Transparent);
                blankImage.Save(memoryStream, ImageFormat.Png);
                g.Dispose();
                blankImage.Dispose();
            }
            rotatedImage.Dispose();

            int t2 = System.Environment.TickCount;
            byte[] imageBytes = memoryStream.ToArray();

            string imageString = Convert.ToBase64String(imageBytes);

            int t3 = System.Environment.TickCount;
            // The call text is "screenNum=N,base64image=...", and base64 uses only letters,
            // digits, '+', '/' and '=', so the image text never contains the comma that separates
            // the two fields.
            _flashPlayerProxy.Call(BrewMpAsLibrary, "UpdateScreen", "screenNum=" + ScreenNumberFromScreenClsid(screenClsid) + ",base64image=" + imageString);
            int t4 = System.Environment.TickCount;
            int deltaTicks = t4 - t0;
            System.Diagnostics.Trace.WriteLine(System.DateTime.Now + ", - device image base 64 length is ," + imageString.Length + ", deltaTicks is ," + (t1 - t0) + "," + (t2 - t1) + "," + (t3 - t2) + "," + (t4 - t3) + "," + (deltaTicks) + ", w," + bitmap.Width + ", h," + bitmap.Height);
        }

        /// <summary>
        /// Sets the display size to the native (ie. cellphone's) size.
        /// </summary>
        public void ScaleToNativeSize()
        {
            // Only _scaledSize changes, and the next ResizeDeviceDisplay overwrites it with the
            // swf's scaled values.
            _scaledSize.Width = _nativeSize.Width;
            _scaledSize.Height = _nativeSize.Height;
        }

        /// <summary>
        /// Raises the NativeSizeChanged event.
        /// </summary>
        /// <param name="e">An EventArgs that contains event data.</param>
        protected void OnNativeSizeChanged(EventArgs e)
        {
            // Each On method raises its event only when a handler is attached; an exception from a
            // handler propagates to the caller.
            if (NativeSizeChanged != null)
            {
                NativeSizeChanged(this, e);
            }
        }

        /// <summary>
        /// Raises the SendBrewEvent event.
        /// </summary>
        /// <param name="e">A BrewEventArgs that contains event data.</param>
        protected void OnSendBrewEvent(BrewEventArgs e)
        {
            if (SendBrewEvent != null)
            {
                SendBrewEvent(this, e);
            }
        }

        /// <summary>
        /// Raises the SendBrewStringEvent event.
        /// </summary>
        /// <param name="e">A BrewStringEventArgs that contains event data.</param>
        protected void OnSendBrewStringEvent(BrewStringEventArgs e)
        {
            if (SendBrewStringEvent != null)
            {
                SendBrewStringEvent(this, e);
            }
        }

        /// <summary>
        /// Raises the SendSimulatorStringEvent event.
        /// </summary>
        /// <param name="e">A SimulatorStringEventArgs that contains event data.</param>
        protected void OnSendSimulatorStringEvent(SimulatorStringEventArgs e)
        {
            if (SendSimulatorStringEvent != null)
            {
                SendSimulatorStringEvent(this, e);
            }
        }

        /// <summary>
        /// Raises the OutputMessage event.
        /// </summary>
        /// <param name="e">A GenericMessageEventArgs that contains event data.</param>
        protected void OnOutputMessage(GenericMessageEventArgs e)
        {
            if (OutputMessage != null)
            {
                OutputMessage(this, e);
            }
        }

        /// <summary>
        /// Renders the menu screen within the display.
        /// </summary>
        /// <param name="inSwf">True to render inside SWF, false to render it unscaled over top of the emulated device.</param>
        public void SetMenuRenderScreenDestination(bool inSwf)
        {
            // The flag also keeps later resizes and OverlayOn(true) from moving rendering back to
            // the TouchScreens, and it makes SafeUpdateDeviceScreen send each frame into the swf.
            _menuRenderScreenInSwf = inSwf;
            SwitchRenderScreenDestination(inSwf);
        }

        public void SwitchRenderScreenDestination(bool inSwf)
        {
            if (_screens == null)  // Somehow _screens was null in some unit test??  Ran into scenario where abnormal shut down was not clearing screens.  May be related..
            { 
                return; 
            }
            // In swf mode each TouchScreen goes behind the docked player and its current frame is
            // pushed into the swf; otherwise each panel gets BrewDeviceBitmap back as its image
            // and comes to the front. Called by the resize handlers, OverlayOn and
            // SetMenuRenderScreenDestination.
            if (inSwf)
            {
                foreach (KeyValuePair<ScreenClsid, ScreenData> kvp in _screens)
                {
                    TouchScreen touchScreen = kvp.Value.TouchScreen;
                    if (touchScreen != null)
                    {
                        touchScreen.SendToBack();
                    }

                    SendDeviceBitmapToSwf(kvp.Value.ScreenClsid);
                }
            }
            else
            {
                foreach (KeyValuePair<ScreenClsid, ScreenData> kvp in _screens)
                {
                    ScreenData sd = kvp.Value;
                    TouchScreen touchScreen = sd.TouchScreen;
                    if (touchScreen != null)
                    {
                        touchScreen.Image = sd.BrewDeviceBitmap;
                        touchScreen.BringToFront();
                    }
                }
            }
        }

        private void CurrentTargetPluginPropertyUpdateReceived(object sender, PluginPropertyChangedEventArgs args)
        {
            string eventArgs;

            // Only plug-ins that have called PluginProxyInvoke receive updates; ProxyID is cast to
            // uint to match the stored IDs.
            if (args != null && _plugInIDs.Contains((uint)args.ProxyID))
            {
                eventArgs = "pluginID=" + args.ProxyID + ",field=" + args.Field;
                _flashPlayerProxy.Call(BrewMpAsLibrary, "DeviceEventReceived", eventArgs);
            }
        }

        private void CurrentTargetTargetStatusUpdated(object sender, TargetStatusEventArgs args)
        {
            // On Initialized each recorded plug-in is notified, for example
            // "pluginID=6699,field=Initialized", with the ID written in decimal.
            if (args != null && args.Status == TargetStatus.Initialized)
            {
                foreach (uint pluginID in _plugInIDs)
                {
                    string eventArgs = "pluginID=" + pluginID + ",field=" + "Initialized";
                    _flashPlayerProxy.Call(BrewMpAsLibrary, "DeviceEventReceived", eventArgs);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Bitmaps are disposed and the dictionary is cleared and set to null; the TouchScreens
            // are child controls, so base.Dispose disposes them along with the rest of Controls.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                if (_screens != null)
                {
                    foreach (KeyValuePair<ScreenClsid,ScreenData> kvp in _screens)
                    {
                        ScreenData sd = kvp.Value;
                        if (sd.BrewDeviceBitmap != null)
                        {
                            sd.BrewDeviceBitmap.Dispose();
                            // Underlying touchscreen will release _brewDeviceBitmap on its own.
                        }
                    }
                    _screens.Clear();
                    _screens = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This method is required for WinForms designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DeviceUserControl));
            this.axShockwaveFlash1 = new AxShockwaveFlashObjects.AxShockwaveFlash();
            ((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash1)).BeginInit();
            this.SuspendLayout();
            // 
            // axShockwaveFlash1
            // 
            this.axShockwaveFlash1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.axShockwaveFlash1.Enabled = true;
            this.axShockwaveFlash1.Location = new System.Drawing.Point(0, 0);
            this.axShockwaveFlash1.Name = "axShockwaveFlash1";
            this.axShockwaveFlash1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axShockwaveFlash1.OcxState")));
            this.axShockwaveFlash1.Size = new System.Drawing.Size(424, 510);
            this.axShockwaveFlash1.TabIndex = 0;
            // 
            // DeviceUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.axShockwaveFlash1);
            this.Name = "DeviceUserControl";
            this.Size = new System.Drawing.Size(424, 510);
            ((System.ComponentModel.ISupportInitialize)(this.axShockwaveFlash1)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
