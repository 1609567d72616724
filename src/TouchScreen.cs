using System;
using System.Drawing;
using System.Windows.Forms;
using SimTargetManagement.Core;

namespace DeviceRendering
{
    /// <summary>
    /// The panel that shows one emulated display's frames, stretched to the panel, and turns a
    /// left-button press, drag and release on it into the display's pointer events.
    /// </summary>
    public class TouchScreen : PictureBox
    {
        // MP Defines
        private const int EVT_POINTER_DOWN = 0x700;
        private const int EVT_POINTER_MOVE = 0x701;
        private const int EVT_POINTER_UP = 0x702;

        private const int FingerPrintSize = 10;

        public event SendSimulatorStringEventHandler SendSimulatorStringEvent;

        private int _maximumTouchPoints;
        private bool _isOn = true;
        private bool _isPinching;
        /// <summary>
        /// The points that are down, in panel coordinates; the second is the pinch's mirror.
        /// </summary>
        private Point[] _touchPoints = new Point[0];

        public bool IsOn
        {
            get { return _isOn; }
        }

        /// <summary>
        /// The screen's rotation in degrees.
        /// </summary>
        public int Rotation { get; set; }

        /// <summary>
        /// Marks each point that is down on the panel.
        /// </summary>
        public bool IsFingerPrintEnabled { get; set; }

        public TouchScreen(ScreenClsid screenClsid, int maximumTouchPoints)
        {
            _maximumTouchPoints = maximumTouchPoints;
            Name = "TouchScreen" + screenClsid;
        }

        /// <summary>
        /// An off screen shows black instead of its frame and takes no touches.
        /// </summary>
        public void TurnOffScreen()
        {
            _isOn = false;
            Invalidate();
        }

        /// <summary>
        /// Shows the last frame again, or, with clearFrame, nothing until the next frame.
        /// </summary>
        public void TurnOnScreen(bool clearFrame)
        {
            if (clearFrame)
            {
                Image = null;
            }
            _isOn = true;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            if (!_isOn)
            {
                pe.Graphics.Clear(Color.Black);
                return;
            }
            base.OnPaint(pe);
            if (IsFingerPrintEnabled)
            {
                foreach (Point point in _touchPoints)
                {
                    pe.Graphics.FillEllipse(Brushes.Red, point.X - FingerPrintSize / 2, point.Y - FingerPrintSize / 2, FingerPrintSize, FingerPrintSize);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_isOn && e.Button == MouseButtons.Left)
            {
                // Ctrl pinches: a second point mirrored through the panel's centre.
                _isPinching = _maximumTouchPoints >= 2 && (ModifierKeys & Keys.Control) == Keys.Control;
                SendPointerEvent(EVT_POINTER_DOWN, e.Location);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_touchPoints.Length > 0)
            {
                SendPointerEvent(EVT_POINTER_MOVE, e.Location);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_touchPoints.Length > 0 && e.Button == MouseButtons.Left)
            {
                SendPointerEvent(EVT_POINTER_UP, e.Location);
            }
        }

        private void SendPointerEvent(int eventCode, Point location)
        {
            if (_isPinching)
            {
                Point centre = new Point(Width / 2, Height / 2);
                Point mirror = RTheta.Add(new RTheta(centre, location), new RTheta(0, Math.PI)).ToPoint();
                _touchPoints = new Point[] { location, new Point(centre.X + mirror.X, centre.Y + mirror.Y) };
            }
            else
            {
                _touchPoints = new Point[] { location };
            }

            // The panel stretches the frame, so its points are scaled to the display's own pixels.
            Size displaySize = Image != null ? Image.Size : Size;
            for (int i = 0; i < _touchPoints.Length; i++)
            {
                int x = _touchPoints[i].X * displaySize.Width / Width;
                int y = _touchPoints[i].Y * displaySize.Height / Height;
                OnSendSimulatorStringEvent(new SimulatorStringEventArgs(eventCode,
                    String.Format("x={0},y={1},mtid={2}", x, y, i + 1)));
            }

            if (eventCode == EVT_POINTER_UP)
            {
                _touchPoints = new Point[0];
            }
            Invalidate();
        }

        protected void OnSendSimulatorStringEvent(SimulatorStringEventArgs e)
        {
            if (SendSimulatorStringEvent != null)
            {
                SendSimulatorStringEvent(this, e);
            }
        }
    }
}
