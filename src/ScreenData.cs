/*
 * Describes one device screen by its identifier, touch screen, position, size and background
 * bitmap. It also converts between the ScreenClsid and AvsScreenNumber enumerations.
 */
using System.Drawing;
using SimTargetManagement.Core;
using ProfileManagement.Core;

namespace DeviceRendering
{
    public class ScreenData
    {
        // the screen's id
        public ScreenClsid ScreenClsid { get; set; }
        // the screen's touch screen
        public TouchScreen TouchScreen { get; set; }
        // the screen's position
        public Point Location { get; set; }
        // the screen's size
        public Size Size { get; set; }
        // the screen's background image
        public Bitmap BrewDeviceBitmap { get; set; }

        public static AvsScreenNumber ClsidToScreenNumber(ScreenClsid clsid)
        {
            // Any identifier other than Primary, Secondary or Tertiary, including Full, falls
            // through the switch and maps to Full.
            AvsScreenNumber screenNumber = AvsScreenNumber.Full;
            switch (clsid)
            {
                // For example, ScreenClsid.Secondary yields AvsScreenNumber.Secondary.
                case ScreenClsid.Primary: screenNumber = AvsScreenNumber.Primary; break;
                case ScreenClsid.Secondary: screenNumber = AvsScreenNumber.Secondary; break;
                case ScreenClsid.Tertiary: screenNumber = AvsScreenNumber.Tertiary; break;
            }
            return screenNumber;
        }

        public static ScreenClsid ScreenNumberToClsid(AvsScreenNumber screenNumber)
        {
            // Same fallback in reverse: unmatched numbers map to ScreenClsid.Full, so the two
            // methods round-trip for Full, Primary, Secondary and Tertiary.
            ScreenClsid screenNumberClsid = ScreenClsid.Full;
            switch (screenNumber)
            {
                case AvsScreenNumber.Primary: screenNumberClsid = ScreenClsid.Primary; break;
                case AvsScreenNumber.Secondary: screenNumberClsid = ScreenClsid.Secondary; break;
                case AvsScreenNumber.Tertiary: screenNumberClsid = ScreenClsid.Tertiary; break;
            }
            return screenNumberClsid;
        }
    }
}
