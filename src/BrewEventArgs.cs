#region Namespace

using System;

#endregion

namespace DeviceRendering
{
    public delegate void SendBrewEventHandler(object sender, BrewEventArgs e);

    /// <summary>
    /// BrewEventArgs
    /// </summary>
    public class BrewEventArgs
    {
        private int _eventCode;
        private int _value;
        /// <summary>
        /// _eventCode
        /// </summary>
        public int EventCode
        {
            get { return _eventCode; }
        }
        /// <summary>
        /// _value
        /// </summary>
        public int Value
        {
            get { return _value; }
        }
        /// <summary>
        /// EventArgs
        /// </summary>
        public BrewEventArgs(int eventCode, int value)
        {
            _value = value;
            _eventCode = eventCode;
        }
    }
}
