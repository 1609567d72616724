// Stand-in for the simulator's device profiles (ProfileManagement.Core), which cannot be had here:
// a profile names the device skin's SWF file.
namespace ProfileManagement.Core
{
    public enum AvsScreenNumber
    {
        Primary,
        Secondary,
        Tertiary,
        Full
    }

    public class DeviceProfile
    {
        public string SwfFilePath { get; set; }
    }
}
