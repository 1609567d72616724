using System;
using System.Drawing;

namespace DeviceRendering
{
    /// <summary>
    /// Represents a polar coordinate with a magnitude and a direction
    /// according to:
    /// http://en.wikipedia.org/wiki/Polar_coordinate_system
    /// </summary>
    public class RTheta
    {
        private double _theta;
        private const double TwoPI = Math.PI * 2.0;

        /// <summary>
        /// The distance from the origin.
        /// </summary>
        public double R { get; set; }

        /// <summary>
        /// The angle from the X axis in radians
        /// </summary>
        public double Theta
        {
            get
            {
                return _theta;
            }
            // Wraps the angle into [0, 2π); for example -π/2 becomes 3π/2 and 7π becomes π. Each
            // loop pass removes one full turn.
            set
            {
                _theta = value;
                while (_theta < 0)
                {
                    _theta += TwoPI;
                }
                while (_theta >= TwoPI)
                {
                    _theta -= TwoPI;
                }
            }
        }

        /// <summary>
        /// Convert the offset between two locations to an RTheta object. 
        /// </summary>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        public RTheta(Point pt1, Point pt2)
        {
            // Offset from pt1 to pt2; Atan2 returns (-π, π], which the Theta setter wraps. E.g.
            // (0,0) to (0,-3) gives R 3 and Theta 3π/2.
            Theta = Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);
            R = Math.Sqrt(Math.Pow((pt2.Y - pt1.Y), 2) + Math.Pow((pt2.X - pt1.X),2));
        }

        /// <summary>
        /// Convert a Rectangular co-ordinates to an RTheta object. 
        /// </summary>
        /// <param name="pt"></param>
        public RTheta(Point pt)
        {
            Theta = Math.Atan2(pt.Y, pt.X);
            R = Math.Sqrt(Math.Pow((pt.Y), 2) + Math.Pow((pt.X), 2));
        }

        /// <summary>
        /// Convert the specified radius and angle (in radians) to
        /// an RTheta.
        /// </summary>
        /// <param name="r"></param>
        /// <param name="theta"></param>
        public RTheta(double r, double theta)
        {
            R = r;
            Theta = theta;
        }
        /// <summary>
        /// Convert this polar coordinate to a Rectangular coordinate
        /// </summary>
        /// <returns></returns>
        //y = r*sin(theta) and x = r*cos(theta)
        public Point ToPoint()
        {
            double x = R * Math.Cos(Theta);
            double y = R * Math.Sin(Theta);
            // Each coordinate is rounded to the nearest pixel: x 2.9 gives 3, and x -2.9 gives -3.
            int newX = (int)Math.Round(x);
            int newY = (int)Math.Round(y);
            return new Point(newX, newY);
        }

        /// <summary>
        /// Adds two polar coordinates.
        /// </summary>
        /// <param name="rt1"></param>
        /// <param name="rt2"></param>
        /// <returns></returns>
        public static RTheta Add(RTheta rt1, RTheta rt2)
        {
            // Radii and angles are added separately, not as vectors; e.g. (1, 0) plus (1, π/2)
            // gives (2, π/2).
            return new RTheta(rt1.R + rt2.R, rt1.Theta + rt2.Theta);
        }

        /// <summary>
        /// Subtracts a polar coordinate
        /// </summary>
        /// <param name="rt1"></param>
        /// <param name="rt2"></param>
        /// <returns></returns>
        public static RTheta Subtract(RTheta rt1, RTheta rt2)
        {
            // A larger rt2.R gives a negative R, which ToPoint turns into a point on the opposite
            // side of the origin.
            return new RTheta(rt1.R - rt2.R, rt1.Theta - rt2.Theta);
        }

        /// <summary>
        /// Gets the sum of radii and angles of two polar coordinates.
        /// </summary>
        /// <returns></returns>
        public static RTheta GetRelative(RTheta rt1, RTheta rt2)
        {
            // Same arithmetic as Add.
            return new RTheta(rt1.R + rt2.R, rt1.Theta + rt2.Theta);
        }
    }
}
