/*
 * Carries one decoded call from the Flash player to FunctionCall event handlers and brings back
 * the value they set.
 */
using System;

namespace DeviceRendering
{
    public class FlashPlayerExternalInterfaceEventArgs :
        EventArgs
    {
        private FlashPlayerExternalInterfaceCall _functionCall;
        private object _result;

        public FlashPlayerExternalInterfaceCall FunctionCall
        {
            get { return _functionCall; }
        }

        public object Result
        {
            get { return _result; }
            // If no handler sets Result, it stays null, and the proxy encodes null back to the
            // player.
            set { _result = value; }
        }

        public FlashPlayerExternalInterfaceEventArgs(FlashPlayerExternalInterfaceCall functionCall)
        {
            _functionCall = functionCall;
        }
    }
}
