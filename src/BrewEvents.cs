namespace DeviceRendering
{
    /// <summary>
    /// The key event codes, the same values as DeviceUserControl's MP Defines.
    /// </summary>
    public enum BrewEvents
    {
        EVT_KEY = 0x100,
        EVT_KEY_PRESS = 0x101,
        EVT_KEY_RELEASE = 0x102
    }
}
