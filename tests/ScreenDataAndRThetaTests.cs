/*
 * Tests two mappings between screen class ids and AVS screen numbers, and the RTheta polar value.
 * RTheta keeps its angle in a single turn from 0 up to 2π, adds and subtracts radius and angle
 * separately, and rounds to the nearest pixel when it converts back to a Point.
 */
using System;
using System.Drawing;
using ProfileManagement.Core;
using SimTargetManagement.Core;
using Xunit;

namespace DeviceRendering.Tests
{
    public class ScreenDataAndRThetaTests
    {
        [Fact]
        public void ScreenData_MapsClsidsAndScreenNumbersBothWays()
        {
            Assert.Equal(AvsScreenNumber.Secondary, ScreenData.ClsidToScreenNumber(ScreenClsid.AEECLSID_DISPLAY2));
            Assert.Equal(AvsScreenNumber.Full, ScreenData.ClsidToScreenNumber(ScreenClsid.AEECLSID_DISPLAY4));
            Assert.Equal(ScreenClsid.Tertiary, ScreenData.ScreenNumberToClsid(AvsScreenNumber.Tertiary));
            Assert.Equal(ScreenClsid.Full, ScreenData.ScreenNumberToClsid(AvsScreenNumber.Full));
        }

        [Fact]
        public void RTheta_WrapsTheAngleIntoOneTurn()
        {
            // The third argument is a precision of 9 decimal places. Here −π/2 wraps up to 3π/2.
            Assert.Equal(3 * Math.PI / 2, new RTheta(1, -Math.PI / 2).Theta, 9);
            // 7π is three full turns plus π, so it wraps to π.
            Assert.Equal(Math.PI, new RTheta(1, 7 * Math.PI).Theta, 9);

            // Three pixels straight up from the origin gives R 3 and angle 3π/2, because the
            // negative y becomes −π/2 and then wraps.
            RTheta offset = new RTheta(new Point(0, 0), new Point(0, -3));
            Assert.Equal(3, offset.R, 9);
            Assert.Equal(3 * Math.PI / 2, offset.Theta, 9);
        }

        [Fact]
        public void RTheta_AddsAndSubtractsRadiiAndAnglesApart()
        {
            RTheta sum = RTheta.Add(new RTheta(1, 0), new RTheta(1, Math.PI / 2));
            // R is 1 + 1 and θ is 0 + π/2. The parts are summed separately, not as vectors.
            Assert.Equal(new[] { 2, Math.PI / 2 }, new[] { sum.R, sum.Theta });
            RTheta relative = RTheta.GetRelative(new RTheta(1, 0), new RTheta(1, Math.PI / 2));
            // GetRelative gives the same result as Add for these inputs.
            Assert.Equal(new[] { 2, Math.PI / 2 }, new[] { relative.R, relative.Theta });

            RTheta difference = RTheta.Subtract(new RTheta(1, 0), new RTheta(3, 0));
            // A radius of 1 − 3 = −2 at angle 0 points to x = −2.
            Assert.Equal(new Point(-2, 0), difference.ToPoint());
            // At angle π, a radius of 2.9 gives x ≈ −2.9, which rounds to −3 rather than
            // truncating to −2.
            Assert.Equal(new Point(-3, 0), new RTheta(2.9, Math.PI).ToPoint());
        }
    }
}
