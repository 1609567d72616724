/*
 * xUnit tests that drive a DeviceUserControl through a TestSkin and check what it sends to the
 * simulator and to the skin movie. xUnit builds a new instance for every test, so each test starts
 * with its own skin and two empty logs. Dispose releases Ctrl and disposes the skin. The
 * constructor records each simulator string event and each BREW event as "code:value" text in
 * arrival order, and the tests compare these logs against expected sequences.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ProfileManagement.Core;
using SimTargetManagement.Core;
using Xunit;

namespace DeviceRendering.Tests
{
    public class DeviceUserControlTests : IDisposable
    {
        /// <summary>
        /// Built with FromArgb because Color equality also compares known-colour state; comparisons
        /// with named colours such as Color.Red use ToArgb instead.
        /// </summary>
        private static readonly Color Red = Color.FromArgb(255, 255, 0, 0);

        private TestSkin _skin = new TestSkin();
        private List<string> _simulatorEvents = new List<string>();
        private List<string> _brewEvents = new List<string>();

        public DeviceUserControlTests()
        {
            _skin.Control.SendSimulatorStringEvent += (sender, e) => _simulatorEvents.Add(e.EventCode + ":" + e.EventString);
            _skin.Control.SendBrewEvent += (sender, e) => _brewEvents.Add(e.EventCode + ":" + e.Value);
        }

        public void Dispose()
        {
            // Ctrl is released so that a pinch test cannot leave it held for the next test.
            TestSkin.HoldCtrl(false);
            _skin.Dispose();
        }

        [Fact]
        public void LoadDevice_DropsScreensResetsRotationAndLoadsTheSwf()
        {
            // A screen and a 90° rotation are set up first, so the asserts below show LoadDevice
            // clearing both.
            _skin.AddScreen();
            _skin.Call("SendDeviceEvent", 1290, 1);

            _skin.Control.LoadDevice(new DeviceProfile { SwfFilePath = "other.swf" });
            Assert.Empty(_skin.Screens);
            Assert.Equal("other.swf", _skin.LoadedMovies.Last());

            TouchScreen screen = _skin.AddScreen();
            // A 4×2 frame still shows as 4×2, so the rotation is back at 0; under the earlier 90°
            // it would show as 2×4.
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2));
            Assert.Equal(new Size(4, 2), screen.Image.Size);

            // A null profile passes a null url to the player.
            _skin.Control.LoadDevice(null);
            Assert.Null(_skin.LoadedMovies.Last());
        }

        [Fact]
        public void AddScreen_FromTheMovie_PlacesThePanelAndReplies()
        {
            int nativeSizeChanged = 0;
            _skin.Control.NativeSizeChanged += (sender, e) => nativeSizeChanged++;

            // The clsid comes back as 4098.0 because numbers decode as doubles.
            Assert.Equal(4098.0, _skin.Call("AddScreen", 4098, false, 1));
            TouchScreen second = _skin.Screens.Single();
            Assert.Equal(new Rectangle(140, 21, 120, 160), second.Bounds);
            Assert.Equal(new Size(120, 160), _skin.Control.NativeSize);
            Assert.Equal(1, nativeSizeChanged);

            TouchScreen[] before = _skin.Screens;
            // The invalid number 77 is logged, yet it is still echoed and given a panel, which the
            // true second argument keeps hidden.
            Assert.Equal(77.0, _skin.Call("AddScreen", 77, true, 1));
            TouchScreen first = _skin.Screens.Except(before).Single();
            Assert.Contains(_skin.Messages, m => m.Contains("Invalid screen # '77'"));
            Assert.False(first.Visible);
            Assert.Equal(new Point(10, 21), first.Location);

            _skin.Control.AddScreen(ScreenClsid.AEECLSID_DISPLAY3, false, 1);
            // The asserted left edges 10, 140 and 270 step by 130, which is the 120-pixel panel
            // width plus 10.
            Assert.Equal(new Point(270, 21), _skin.Screens.Except(before).Single(s => s != first).Location);
            Assert.Equal(3, nativeSizeChanged);
        }

        [Fact]
        public void UpdateDeviceScreen_ShowsTheFrameFromAnotherThread()
        {
            TouchScreen screen = _skin.AddScreen();
            // Reading Handle creates the window handle, which a call from another thread needs in
            // order to marshal onto the UI thread.
            IntPtr handle = _skin.Control.Handle;

            Thread simulator = new Thread(() => _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2)));
            simulator.Start();
            // The UI queue is pumped until the worker ends, so anything the worker posts to the UI
            // thread can run and the wait cannot hang.
            while (simulator.IsAlive)
            {
                Application.DoEvents();
            }

            Assert.Equal(Red, ((Bitmap)screen.Image).GetPixel(0, 0));
            // A null frame must not throw.
            _skin.Control.UpdateDeviceScreen(null);
        }

        /// <summary>
        /// An unturned 4×2 frame is red at (0, 0). With the skin unrotated, each frame turns by
        /// minus its own rotation. At 90 it turns 90° counter-clockwise into 2×4 and the red corner
        /// lands at (0, 3). At 270 it turns clockwise and the corner lands at (1, 0). At 180 it
        /// stays 4×2 with red at (3, 1).
        /// </summary>
        [Theory]
        [InlineData(0, 4, 2, 0, 0)]
        [InlineData(270, 2, 4, 1, 0)]
        [InlineData(180, 4, 2, 3, 1)]
        [InlineData(90, 2, 4, 0, 3)]
        public void UpdateDeviceScreen_TurnsTheFrameByTheSkinsRotationLessItsOwn(int frameRotation, int width, int height, int redX, int redY)
        {
            TouchScreen screen = _skin.AddScreen();
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2, frameRotation));

            Assert.Equal(new Size(width, height), screen.Image.Size);
            Assert.Equal(Red, ((Bitmap)screen.Image).GetPixel(redX, redY));
        }

        [Fact]
        public void Frames_GoToTheSkinAsPng_WhileTheSkinDrawsTheScreens()
        {
            _skin.AddScreen();
            // With the overlay off, the frame is sent to the skin, and the decoded PNG shows the
            // same red corner.
            _skin.Call("OverlayOn", false);
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2));

            using (Bitmap sent = SentImage(_skin.Updates.Single()))
            {
                Assert.Equal(Red, sent.GetPixel(0, 0));
            }

            // After the screen is turned off, a resend carries a 4×2 image that is fully
            // transparent at (0, 0).
            _skin.Control.TurnScreenOn(ScreenClsid.AEECLSID_DISPLAY1, false);
            _skin.Control.SendDeviceBitmapToSwf();
            using (Bitmap sent = SentImage(_skin.Updates.Last()))
            {
                Assert.Equal(new Size(4, 2), sent.Size);
                Assert.Equal(0, sent.GetPixel(0, 0).A);
            }
        }

        private static Bitmap SentImage(string update)
        {
            // 4097 is AEECLSID_DISPLAY1 (0x1001).
            string prefix = "UpdateScreen:screenNum=4097,base64image=";
            Assert.StartsWith(prefix, update);
            return new Bitmap(new MemoryStream(Convert.FromBase64String(update.Substring(prefix.Length))));
        }

        [Fact]
        public void SendDeviceEvent_KeyPressAndRelease()
        {
            // A press gives 257 (0x101) followed by 256 (0x100), and a release gives 258 (0x102),
            // each with key 53.
            _skin.Call("SendDeviceEvent", 0x101, 53);
            _skin.Call("SendDeviceEvent", 0x102, 53);

            Assert.Equal(new[] { "257:53", "256:53", "258:53" }, _brewEvents);
        }

        [Fact]
        public void SendDeviceEvent_RotatesTheScreensAndTheirStaticImages()
        {
            TouchScreen screen = _skin.AddScreen();
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2));

            // Code 1290 with the number 1 is passed on as a BREW event and turns the screen to
            // 90°, so the 4×2 frame becomes 2×4.
            _skin.Call("SendDeviceEvent", 1290, 1);
            Assert.Equal("1290:1", _brewEvents.Single());
            Assert.Equal(90, screen.Rotation);
            Assert.Equal(new Size(2, 4), screen.Image.Size);

            // A new frame size: libgdiplus corrupts memory when a bitmap that was drawn is turned.
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(6, 2));
            // The string form is forwarded as a simulator event that carries only the angle. With
            // isswfrotatingonscreen=true the screen turns to 180, and the 6×2 frame keeps its size
            // under a half turn.
            _skin.Call("SendDeviceEvent", 1290, "angle=180,isswfrotatingonscreen=true");
            Assert.Equal(180, screen.Rotation);
            Assert.Equal(new Size(6, 2), screen.Image.Size);

            // With isswfrotatingonscreen=false the angle is still forwarded, but the screen stays
            // at 180.
            _skin.Call("SendDeviceEvent", 1290, "angle=90,isswfrotatingonscreen=false");
            Assert.Equal(new[] { "1290:angle=180", "1290:angle=90" }, _simulatorEvents);
            Assert.Equal(180, screen.Rotation);
            Assert.Equal(new Size(6, 2), screen.Image.Size);
        }

        [Fact]
        public void RotateString_BadPairIsLoggedAndTheOthersAreRead()
        {
            // The bad boolean is logged while angle=270 is still read and forwarded, so each pair
            // is parsed on its own.
            _skin.Call("SendDeviceEvent", 1290, "isswfrotatingonscreen=maybe,angle=270");

            Assert.Contains(_skin.Messages, m => m.StartsWith("Exception in 'HandleSimEvtScreenRotate'"));
            Assert.Equal("1290:angle=270", _simulatorEvents.Single());
        }

        [Fact]
        public void HideScreen_FromTheMovieTheHideStringAndTheCaller()
        {
            TouchScreen first = _skin.AddScreen();
            TouchScreen second = _skin.AddScreen(TestSkin.Display1 + 1);

            _skin.Call("HideScreen", 4098, true);
            Assert.True(first.Visible);
            Assert.False(second.Visible);

            // Code 17332381 carries a hide string; hidden=false shows 4098 again.
            _skin.Call("SendDeviceEvent", 17332381, "screennumber=4098,hidden=false");
            Assert.True(second.Visible);

            _skin.Control.HideAllScreens(true);
            Assert.False(first.Visible || second.Visible);
            _skin.Control.HideScreen(ScreenClsid.AEECLSID_DISPLAY1, false);
            Assert.True(first.Visible);
            Assert.Empty(_simulatorEvents);
        }

        [Fact]
        public void HideString_BadPairIsLoggedAndTheHideStillApplies()
        {
            TouchScreen screen = _skin.AddScreen();

            // "bogus" has no value: the error is logged, and hidden=true is applied anyway.
            _skin.Call("SendDeviceEvent", 17332381, "hidden=true,bogus");

            Assert.Contains(_skin.Messages, m => m.StartsWith("Exception in HandleSendSimulatorStringEvent"));
            Assert.False(screen.Visible);
        }

        [Fact]
        public void SendDeviceEvent_OtherStringEventsAreForwarded()
        {
            _skin.Call("SendDeviceEvent", 1234, "volume=5");

            Assert.Equal("1234:volume=5", _simulatorEvents.Single());
        }

        [Fact]
        public void Touch_PressDragRelease_RaisesScaledPointerEvents()
        {
            TouchScreen screen = _skin.AddScreen();
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(60, 80));

            // The asserted values fit a 120×160 panel showing a 60×80 frame, so TouchScreen halves
            // each coordinate: 40 × 60 / 120 = 20, 60 × 80 / 160 = 30, and (60, 100) becomes (30,
            // 50). The codes 1792, 1793 and 1794 are pointer down, move and up, and the up event
            // reuses the release position.
            TestSkin.Mouse(screen, "OnMouseDown", 40, 60);
            TestSkin.Mouse(screen, "OnMouseMove", 60, 100);
            TestSkin.Mouse(screen, "OnMouseUp", 60, 100);

            Assert.Equal(new[] { "1792:x=20,y=30,mtid=1", "1793:x=30,y=50,mtid=1", "1794:x=30,y=50,mtid=1" }, _simulatorEvents);
            Assert.Contains("Touch Event (1792), \"x=20,y=30,mtid=1\"", _skin.Messages);
        }

        [Fact]
        public void Touch_CtrlMirrorsASecondPointOnlyWhereTheScreenTakesTwo()
        {
            // Ctrl is held for both presses; the panel added with a count of 2 is the one expected
            // to report a second point.
            TouchScreen single = _skin.AddScreen();
            TouchScreen pinch = _skin.AddScreen(TestSkin.Display1 + 1, 2);
            TestSkin.HoldCtrl(true);

            TestSkin.Mouse(single, "OnMouseDown", 40, 80);
            TestSkin.Mouse(pinch, "OnMouseDown", 40, 80);

            // With no frame, the panel's own size is used, so points are not scaled; (40, 80)
            // mirrored through the centre (60, 80) gives (80, 80) as touch id 2.
            Assert.Equal(new[] { "1792:x=40,y=80,mtid=1", "1792:x=40,y=80,mtid=1", "1792:x=80,y=80,mtid=2" }, _simulatorEvents);
        }

        [Fact]
        public void FingerPrint_ReachesEveryPanelAndMarksThePoint()
        {
            TouchScreen first = _skin.AddScreen();
            TouchScreen second = _skin.AddScreen(TestSkin.Display1 + 1);

            // Setting the flag on the control also reaches the untouched first panel, and the
            // pressed point is painted red.
            _skin.Control.IsFingerPrintEnabled = true;
            TestSkin.Mouse(second, "OnMouseDown", 40, 60);

            Assert.True(first.IsFingerPrintEnabled);
            Assert.Equal(Color.Red.ToArgb(), TestSkin.PixelShown(second, 40, 60).ToArgb());
        }

        [Fact]
        public void TurnScreenOn_AnOffScreenShowsNoFrameAndTakesNoTouch()
        {
            TouchScreen screen = _skin.AddScreen();
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2));

            // An off screen ignores the press and paints black.
            _skin.Control.TurnScreenOn(ScreenClsid.AEECLSID_DISPLAY1, false);
            TestSkin.Mouse(screen, "OnMouseDown", 40, 60);
            Assert.Empty(_simulatorEvents);
            Assert.Equal(Color.Black.ToArgb(), TestSkin.PixelShown(screen, 100, 100).ToArgb());

            // Turning the screens on with a cleared frame shows no image, only the panel's gray.
            _skin.Control.TurnAllScreensOn(true);
            Assert.Equal(Color.Gray.ToArgb(), TestSkin.PixelShown(screen, 100, 100).ToArgb());
        }

        [Fact]
        public void PluginProxyInvoke_CallsTheTargetAndPassesItsUpdatesToTheMovie()
        {
            SimTarget target = new SimTarget();
            // The plug-in side echoes its inputs followed by two trailing spaces.
            target.PluginFunction = (pluginId, methodId, arguments) => pluginId + "/" + methodId + "/" + arguments + "  ";
            _skin.Control.CurrentTarget = target;

            // The id is hexadecimal: 0x1a2b = 6699. The reply comes back without the trailing
            // spaces.
            Assert.Equal("6699/3/x", _skin.Call("PluginProxyInvoke", "1a2b;3;x"));
            // Only the update for 6699 and the target's status reach the movie. The update for
            // plug-in 7 is dropped, and the status is reported under 6699.
            target.RaisePluginPropertyUpdate(0x1a2b, "Volume");
            target.RaisePluginPropertyUpdate(7, "Volume");
            target.RaiseTargetStatus(TargetStatus.Initialized);

            Assert.Equal(new[] { "DeviceEventReceived:pluginID=6699,field=Volume", "DeviceEventReceived:pluginID=6699,field=Initialized" },
                _skin.Calls.Where(c => c.StartsWith("DeviceEventReceived")));
        }

        [Fact]
        public void PluginProxyInvoke_AnIdThatDoesNotParseIsLoggedAndRepliesEmpty()
        {
            _skin.Control.CurrentTarget = new SimTarget();

            // "zz" is not hexadecimal, so the call is logged and answered with an empty string.
            Assert.Equal("", _skin.Call("PluginProxyInvoke", "zz;1;x"));
            Assert.Contains(_skin.Messages, m => m.StartsWith("PluginProxyInvoke Invalid pluginID:zz "));
        }

        [Fact]
        public void OverlayAndRenderDestination_PutThePanelsInFrontOrLetTheSkinDraw()
        {
            TouchScreen screen = _skin.AddScreen();

            // With the overlay off, the panel sits behind the skin and frames go to the skin. With
            // it on, the panel is in front and the next frame adds no update.
            _skin.Call("OverlayOn", false);
            Assert.False(_skin.InFront(screen));
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2));
            Assert.Single(_skin.Updates);

            _skin.Call("OverlayOn", true);
            Assert.True(_skin.InFront(screen));
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2));
            Assert.Single(_skin.Updates);

            // A menu render destination puts the panel behind; clearing it and switching the
            // destination back brings it in front.
            _skin.Control.SetMenuRenderScreenDestination(true);
            Assert.False(_skin.InFront(screen));
            _skin.Control.SetMenuRenderScreenDestination(false);
            _skin.Control.SwitchRenderScreenDestination(false);
            Assert.True(_skin.InFront(screen));
        }

        [Fact]
        public void Resize_TheSkinDrawsUntilResizingSettles_AndTheMoviesResizePlacesThePanels()
        {
            TouchScreen screen = _skin.AddScreen();

            // A resize hands drawing to the skin. After a 1 ms pause, the next frame is sent to
            // the skin once and the panel returns to the front.
            _skin.Control.Size = new Size(500, 600);
            Assert.False(_skin.InFront(screen));
            Thread.Sleep(1);
            _skin.Control.UpdateDeviceScreen(TestSkin.Frame(4, 2));
            Assert.Single(_skin.Updates);
            Assert.True(_skin.InFront(screen));

            // The movie's Resize call places the panel at the skin's new left edge, 50.
            _skin.Left = 50;
            _skin.Call("Resize");
            Assert.Equal(new Point(50, 21), screen.Location);
        }

        [Fact]
        public void SkinHousekeeping_TraceReadyAndUnknownFunctions()
        {
            StringWriter traced = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(traced);
            Trace.Listeners.Add(listener);
            try
            {
                _skin.Call("Trace", "a", 2);
            }
            finally
            {
                // Removed even on failure, so the listener does not stay in the global
                // Trace.Listeners for later tests.
                Trace.Listeners.Remove(listener);
            }
            // The trace arguments are joined with commas after the [Flex] prefix.
            Assert.Contains("[Flex]Trace a,2", traced.ToString());

            _skin.Native = new Size(176, 220);
            // FlashPlayerReady makes the control read the native size.
            _skin.Call("FlashPlayerReady");
            Assert.Equal(new Size(176, 220), _skin.Control.NativeSize);

            _skin.Call("Bogus");
            Assert.Contains("Unhandled function call: Bogus", _skin.Messages);
        }

        [Fact]
        public void DisplaybitmapOnScreen_ShowsACopyOnDisplay1()
        {
            TouchScreen screen = _skin.AddScreen();
            Bitmap bitmap = new Bitmap(3, 3);
            bitmap.SetPixel(1, 1, Color.Blue);

            _skin.Control.DisplaybitmapOnScreen(bitmap);
            // The source is disposed before the check, so the screen must hold its own copy.
            bitmap.Dispose();

            Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)screen.Image).GetPixel(1, 1).ToArgb());
        }

        [Fact]
        public void Sizes_NativeScaledAndScreen()
        {
            Assert.Equal(_skin.Control.NativeSize, _skin.Control.ScreenNativeSize);
            _skin.Native = new Size(176, 220);
            _skin.AddScreen();

            Assert.Equal(new Size(176, 220), _skin.Control.NativeSize);
            Assert.Equal(new Size(240, 320), _skin.Control.ScaledSize);
            Assert.Equal(new Size(120, 160), _skin.Control.ScreenNativeSize);
            // ScaleToNativeSize brings the scaled size from 240×320 back to the native 176×220.
            _skin.Control.ScaleToNativeSize();
            Assert.Equal(new Size(176, 220), _skin.Control.ScaledSize);
        }
    }
}
