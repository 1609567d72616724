/*
 * Plays the movie's side of a DeviceUserControl for tests. The static MovieLoading hook catches
 * the player the control creates and answers its BrewMpAsLibrary requests. Call sends requests the
 * other way, as the movie would. Each request the control makes is recorded in Calls as
 * "method:argument", and each OutputMessage in Messages. The static helpers build frames, read
 * back rendered pixels, call mouse handlers and fake the Ctrl key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AxShockwaveFlashObjects;
using ProfileManagement.Core;
using SimTargetManagement.Core;

namespace DeviceRendering.Tests
{
    /// <summary>
    /// Plays the skin movie's part for a DeviceUserControl through the Flash stand-in, as the
    /// example does, and records what the control calls and logs.
    /// </summary>
    public class TestSkin : IDisposable
    {
        /// <summary>
        /// The class id of display 1 as an int, used as the base screen number for offsets.
        /// </summary>
        public const int Display1 = (int)ScreenClsid.AEECLSID_DISPLAY1;

        public DeviceUserControl Control;
        public AxShockwaveFlash Player;
        public List<string> LoadedMovies = new List<string>();
        public List<string> Calls = new List<string>();
        public List<string> Messages = new List<string>();
        /// <summary>
        /// Returned for NativeWidth and NativeHeight. The scaled size of 240 by 320 that Answer
        /// returns is twice this.
        /// </summary>
        public Size Native = new Size(120, 160);
        /// <summary>
        /// The x of display 1's screen rectangle. Each later screen lies 130 pixels further right.
        /// </summary>
        public int Left = 10;

        public TestSkin()
        {
            // Subscribing before the control is created means the hook is already in place when
            // LoadDevice loads the movie.
            AxShockwaveFlash.MovieLoading += MovieLoading;
            Control = new DeviceUserControl();
            Control.OutputMessage += (sender, e) => Messages.Add(e.Message);
            Control.LoadDevice(new DeviceProfile { SwfFilePath = "skin.swf" });
        }

        private void MovieLoading(AxShockwaveFlash player, string url)
        {
            Player = player;
            LoadedMovies.Add(url);
            // From here on, every request the control sends to the movie is answered by Answer.
            player.MovieCallback = Answer;
        }

        /// <summary>
        /// Answers BrewMpAsLibrary(method, argument); screen N lies 130 pixels right of screen N-1.
        /// </summary>
        private string Answer(string request)
        {
            FlashPlayerExternalInterfaceCall call = FlashPlayerExternalInterfaceSerializer.DecodeInvoke(request);
            Calls.Add(call.Arguments[0] + ":" + call.Arguments[1]);
            object answer = null;
            switch ((string)call.Arguments[0])
            {
                case "NativeWidth": answer = Native.Width; break;
                case "NativeHeight": answer = Native.Height; break;
                case "ScaledWidth": answer = 240; break;
                case "ScaledHeight": answer = 320; break;
                case "GetScreenCoordinates":
                    // The argument has the form "screenNum=N". For N = Display1 + 1 the left edge
                    // is 10 + 130 = 140, giving the rectangle {140, 20, 260, 180}.
                    int left = Left + 130 * (int.Parse(((string)call.Arguments[1]).Substring("screenNum=".Length)) - Display1);
                    // Left, top, right, bottom: 120 wide and 160 high, matching Native.
                    answer = new ArrayList { left, 20, left + 120, 180 };
                    break;
            }
            // Methods not in the switch are answered with an encoded null.
            return FlashPlayerExternalInterfaceSerializer.EncodeResult(answer);
        }

        /// <summary>
        /// Calls the control from the movie, as its ExternalInterface.call does.
        /// </summary>
        public object Call(string functionName, params object[] arguments)
        {
            string reply = Player.RaiseFlashCall(FlashPlayerExternalInterfaceSerializer.EncodeInvoke(functionName, arguments));
            return FlashPlayerExternalInterfaceSerializer.DecodeResult(reply);
        }

        public TouchScreen AddScreen(int screenNum = Display1, int maximumTouchPoints = 1)
        {
            // Takes a snapshot so the panel added by the call can be told apart from those already
            // present.
            TouchScreen[] before = Screens;
            Call("AddScreen", screenNum, false, maximumTouchPoints);
            // Single throws unless exactly one new TouchScreen appeared.
            return Screens.Except(before).Single();
        }

        public TouchScreen[] Screens
        {
            get { return Control.Controls.OfType<TouchScreen>().ToArray(); }
        }

        public string[] Updates
        {
            get { return Calls.Where(c => c.StartsWith("UpdateScreen:")).ToArray(); }
        }

        /// <summary>
        /// True when the panel lies in front of the Flash player.
        /// </summary>
        public bool InFront(TouchScreen screen)
        {
            // In WinForms z-order a lower child index is drawn in front.
            return Control.Controls.GetChildIndex(screen) < Control.Controls.GetChildIndex(Player);
        }

        /// <summary>
        /// A grey 32bpp frame for display 1 whose pixel (0, 0) is red.
        /// </summary>
        public static ScreenUpdateEventArgs Frame(int width, int height, int rotation = 0)
        {
            // Four bytes per pixel at 0x80 each give mid grey.
            byte[] bits = Enumerable.Repeat((byte)0x80, width * height * 4).ToArray();
            bits[0] = 0;
            bits[1] = 0;
            // The first pixel's bytes run blue, green, red, so 0, 0, 0xFF is red.
            bits[2] = 0xFF;
            return new ScreenUpdateEventArgs
            {
                ScreenClsid = ScreenClsid.AEECLSID_DISPLAY1,
                Width = width,
                Height = height,
                Rotation = rotation,
                BitArray = bits
            };
        }

        public static Color PixelShown(TouchScreen screen, int x, int y)
        {
            using (Bitmap shown = new Bitmap(screen.Width, screen.Height))
            {
                // Renders the panel as drawn on screen, so the check covers scaling and rotation.
                // The x and y must lie inside the panel.
                screen.DrawToBitmap(shown, new Rectangle(0, 0, screen.Width, screen.Height));
                return shown.GetPixel(x, y);
            }
        }

        public static void Mouse(TouchScreen screen, string handler, int x, int y)
        {
            // Finds the non-public instance handler by name and calls it with a left-button click
            // at (x, y), bypassing real input.
            typeof(TouchScreen).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(screen, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        /// <summary>
        /// Holds or lets go of Ctrl in Mono's X11 keyboard state, which Control.ModifierKeys reads.
        /// </summary>
        public static void HoldCtrl(bool held)
        {
            Type x11 = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11");
            object keyboard = x11.GetField("Keyboard", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            byte[] keyStates = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keyboard);
            // Sets or clears the high bit of the ControlKey entry, which marks the key as down or
            // up.
            keyStates[(int)Keys.ControlKey] = (byte)(held ? 0x80 : 0);
        }

        public void Dispose()
        {
            // The hook is static, so it must be removed or players in later tests would call into
            // this disposed instance.
            AxShockwaveFlash.MovieLoading -= MovieLoading;
            Control.Dispose();
        }
    }
}
