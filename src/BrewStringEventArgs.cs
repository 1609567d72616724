#region Namespace

using System;

#endregion

namespace DeviceRendering
{
    public delegate void SendBrewStringEventHandler(object sender, BrewStringEventArgs e);

    /// <summary>
    /// BrewStringEventArgs
    /// </summary>
    public class BrewStringEventArgs
    {
        /// <summary>
        /// Both fields are set only in the constructors and have getters alone, so an instance
        /// never changes after creation.
        /// </summary>
        private int _eventCode;
        private string _eventString;
        /// <summary>
        /// _eventCode
        /// </summary>
        public int EventCode
        {
            get { return _eventCode; }
        }
        /// <summary>
        /// _eventString
        /// </summary>
        public string EventString
        {
            get { return _eventString; }
        }
        /// <summary>
        /// EventArgs
        /// </summary>
        public BrewStringEventArgs(int eventCode, string eventString)
        {
            _eventString = eventString;
            _eventCode = eventCode;
        }

        /// <summary>
        /// EventArgs
        /// </summary>
        public BrewStringEventArgs(BrewEvents brewEvent, string eventString)
        {
            _eventString = eventString;
            // Convert.ToInt32 on an enum yields its underlying numeric value, so both constructors
            // store codes in the same integer space and EventCode reads alike either way.
            _eventCode = Convert.ToInt32(brewEvent);
        }
    }
}
