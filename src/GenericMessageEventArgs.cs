/*
 * Event data and a matching handler delegate for events that carry one text message, fixed at
 * construction.
 */
using System;

namespace DeviceRendering
{
    public delegate void GenericMessageEventHandler(object sender, GenericMessageEventArgs e);

    public class GenericMessageEventArgs: EventArgs
    {
        public string Message { get; private set; }

        public GenericMessageEventArgs(string message)
        { 
            Message = message;
        }
    }
}
