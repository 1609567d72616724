#region Namespace

using System;

#endregion

namespace DeviceRendering
{
    public delegate void SendBrewEventHandler(object sender, BrewEventArgs e);

    /// <summary>
    /// Event data pairing an event code with its value; both are fixed at construction.
    /// </summary>
    public class BrewEventArgs
    {
        private int _eventCode;
        private int _value;
        /// <summary>
        /// The event code.
        /// </summary>
        public int EventCode
        {
            get { return _eventCode; }
        }
        /// <summary>
        /// The event's value.
        /// </summary>
        public int Value
        {
            get { return _value; }
        }
        public BrewEventArgs(int eventCode, int value)
        {
            _value = value;
            _eventCode = eventCode;
        }
    }
}
