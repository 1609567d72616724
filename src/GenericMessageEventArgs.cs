using System;

namespace DeviceRendering
{
    /// <summary>
    /// Event data carrying a single text message, fixed at construction.
    /// </summary>
    public class GenericMessageEventArgs: EventArgs
    {
        public string Message { get; private set; }

        public GenericMessageEventArgs(string message)
        { 
            Message = message;
        }
    }
}
