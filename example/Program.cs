/*
 * Runs a DeviceUserControl in a 300×320 window and answers the Flash skin's questions from inside
 * the form. It pushes a generated 176×220 frame to the control every 100 ms and writes the
 * control's three outgoing events to the console. The MovieLoading handler is attached before
 * LoadDevice so that it is in place when a player loads a movie. That handler makes SkinAnswer the
 * player's reply function and has the movie announce display 1. Each timer tick builds the next
 * frame from the shared frame counter and passes it to UpdateDeviceScreen.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using AxShockwaveFlashObjects;
using ProfileManagement.Core;
using SimTargetManagement.Core;

namespace DeviceRendering.Example
{
    /// <summary>
    /// Hosts a DeviceUserControl as the simulator program does, with the stand-ins from stubs/:
    /// it plays the skin movie's part through the Flash stand-in, shows moving frames on the
    /// skin's one screen and writes the control's events to the console.
    /// </summary>
    public class ExampleForm : Form
    {
        /// <summary>
        /// The display's native size in pixels: NextFrame builds frames of exactly this size, and
        /// SkinAnswer reports it and centres it.
        /// </summary>
        private const int DisplayWidth = 176;
        private const int DisplayHeight = 220;

        private DeviceUserControl _device = new DeviceUserControl();
        private Timer _frameTimer = new Timer();
        /// <summary>
        /// NextFrame raises this before drawing, so the first frame uses 1 and each later frame
        /// shifts the pattern.
        /// </summary>
        private int _frameNumber;

        [STAThread]
        public static void Main()
        {
            Application.Run(new ExampleForm());
        }

        public ExampleForm()
        {
            Text = "DeviceRendering example";
            ClientSize = new Size(300, 320);
            _device.Dock = DockStyle.Fill;
            Controls.Add(_device);

            _device.OutputMessage += (sender, e) => Console.WriteLine("OutputMessage: " + e.Message);
            _device.SendBrewEvent += (sender, e) => Console.WriteLine("SendBrewEvent: " + e.EventCode + ", " + e.Value);
            _device.SendSimulatorStringEvent += (sender, e) => Console.WriteLine("SendSimulatorStringEvent: " + e.EventCode + ", " + e.EventString);
            _device.CurrentTarget = new SimTarget();

            // MovieLoading is static, so this handler hears every player that loads a movie, not
            // only the one inside _device.
            AxShockwaveFlash.MovieLoading += SkinMovieLoading;
            _device.LoadDevice(new DeviceProfile { SwfFilePath = "example-skin.swf" });

            // A Windows Forms timer ticks on the UI thread, so UpdateDeviceScreen runs there about
            // ten times a second.
            _frameTimer.Interval = 100;
            _frameTimer.Tick += (sender, e) => _device.UpdateDeviceScreen(NextFrame());
            _frameTimer.Start();
        }

        /// <summary>
        /// The skin movie's part: once loaded, it answers the control's calls and adds its screen.
        /// </summary>
        private void SkinMovieLoading(AxShockwaveFlash player, string url)
        {
            if (url != null)
            {
                // Until MovieCallback is set, CallFunction on this player throws a COMException.
                player.MovieCallback = SkinAnswer;
                // The clsid is cast to int so that it is encoded as the number 4097.
                player.RaiseFlashCall(FlashPlayerExternalInterfaceSerializer.EncodeInvoke("AddScreen",
                    new object[] { (int)ScreenClsid.AEECLSID_DISPLAY1, false, 2 }));
            }
        }

        private string SkinAnswer(string request)
        {
            FlashPlayerExternalInterfaceCall call = FlashPlayerExternalInterfaceSerializer.DecodeInvoke(request);
            // Centres the display in the control: with the control filling the 300×320 client
            // area, left = (300 − 176) / 2 = 62 and top = (320 − 220) / 2 = 50.
            int left = (_device.Width - DisplayWidth) / 2;
            int top = (_device.Height - DisplayHeight) / 2;
            object answer = null;
            // The first argument names the value asked for; any other name leaves answer null,
            // which encodes as <null/>.
            switch (call.Arguments[0].ToString())
            {
                case "NativeWidth": answer = DisplayWidth; break;
                case "NativeHeight": answer = DisplayHeight; break;
                case "ScaledWidth": answer = _device.Width; break;
                case "ScaledHeight": answer = _device.Height; break;
                // The order is left, top, right, bottom, for example 62, 50, 238, 270 for the
                // centred display above.
                case "GetScreenCoordinates": answer = new ArrayList { left, top, left + DisplayWidth, top + DisplayHeight }; break;
            }
            return FlashPlayerExternalInterfaceSerializer.EncodeResult(answer);
        }

        /// <summary>
        /// A generated 32bpp pattern that moves a little with every frame.
        /// </summary>
        private ScreenUpdateEventArgs NextFrame()
        {
            _frameNumber++;
            // Four bytes per pixel in row-major order: 176 × 220 × 4 = 154,880 bytes.
            byte[] pixels = new byte[DisplayWidth * DisplayHeight * 4];
            for (int y = 0; y < DisplayHeight; y++)
            {
                for (int x = 0; x < DisplayWidth; x++)
                {
                    int i = (y * DisplayWidth + x) * 4;
                    // The byte casts wrap modulo 256, so these channels cycle as the frame number
                    // grows.
                    pixels[i] = (byte)(x * 2 + _frameNumber * 8);
                    pixels[i + 1] = (byte)(y + _frameNumber * 4);
                    // Diagonal bands 32 units wide alternate between 255 and 64 and slide 6 units
                    // per frame.
                    pixels[i + 2] = (byte)((x + y + _frameNumber * 6) % 64 < 32 ? 255 : 64);
                    pixels[i + 3] = 255;
                }
            }
            return new ScreenUpdateEventArgs
            {
                ScreenClsid = ScreenClsid.AEECLSID_DISPLAY1,
                Width = DisplayWidth,
                Height = DisplayHeight,
                BitArray = pixels
            };
        }
    }
}
