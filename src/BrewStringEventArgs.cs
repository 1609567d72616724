#region Namespace

using System;

#endregion

namespace DeviceRendering
{
    public delegate void SendBrewStringEventHandler(object sender, BrewStringEventArgs e);

    /// <summary>
    /// Event data pairing an event code with its text; both are fixed at construction.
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
        /// The event code.
        /// </summary>
        public int EventCode
        {
            get { return _eventCode; }
        }
        /// <summary>
        /// The event's text.
        /// </summary>
        public string EventString
        {
            get { return _eventString; }
        }
        public BrewStringEventArgs(int eventCode, string eventString)
        {
            _eventString = eventString;
            _eventCode = eventCode;
        }

        public BrewStringEventArgs(BrewEvents brewEvent, string eventString)
        {
            _eventString = eventString;
            // Convert.ToInt32 on an enum yields its underlying numeric value, so both constructors
            // store codes in the same integer space and EventCode reads alike either way.
            _eventCode = Convert.ToInt32(brewEvent);
        }
    }
}
