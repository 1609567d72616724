/*
 * Event data and a matching handler delegate for a simulator event. Each event pairs an integer
 * event code with its text, and both are read-only after construction.
 */
using System;

namespace DeviceRendering
{
    public delegate void SendSimulatorStringEventHandler(object sender, SimulatorStringEventArgs e);

    public class SimulatorStringEventArgs : EventArgs
    {
        public int EventCode { get; private set; }
        public string EventString { get; private set; }

        public SimulatorStringEventArgs(int eventCode, string eventString)
        {
            EventCode = eventCode;
            EventString = eventString;
        }
    }
}
