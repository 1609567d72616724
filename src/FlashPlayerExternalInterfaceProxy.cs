/*
 * Connects a Flash player control and .NET code in both directions. Incoming player calls are
 * decoded, raised as the FunctionCall event, and answered with the encoded Result. Call works the
 * other way: it encodes an outgoing invoke, sends it to the player and decodes the reply. The
 * constructor subscribes to the player's FlashCall event, so incoming calls are handled from
 * construction onward.
 */
using System;
using AxShockwaveFlashObjects;

namespace DeviceRendering
{
    public class FlashPlayerExternalInterfaceProxy
    {
        private AxShockwaveFlash _flashPlayer;

        public event EventHandler<FlashPlayerExternalInterfaceEventArgs> FunctionCall;
        
        public FlashPlayerExternalInterfaceProxy(AxShockwaveFlash flashPlayer)
        {
            _flashPlayer = flashPlayer;
            _flashPlayer.FlashCall += FlashPlayerFlashCall;
        }
        
        private void FlashPlayerFlashCall(object sender, _IShockwaveFlashEvents_FlashCallEvent e)
        {
            FlashPlayerExternalInterfaceCall call = FlashPlayerExternalInterfaceSerializer.DecodeInvoke(e.request);
            FlashPlayerExternalInterfaceEventArgs callEventArgs = new FlashPlayerExternalInterfaceEventArgs(call);
            OnFunctionCall(callEventArgs);
            // This runs after every handler has returned, so the last Result any handler set is
            // the one sent back.
            _flashPlayer.SetReturnValue(FlashPlayerExternalInterfaceSerializer.EncodeResult(callEventArgs.Result)); 
        }

        public object Call(string functionName, params object[] arguments)
        {
            string invoke = FlashPlayerExternalInterfaceSerializer.EncodeInvoke(functionName, arguments);
            string result = _flashPlayer.CallFunction(invoke);
            return FlashPlayerExternalInterfaceSerializer.DecodeResult(result);
        }

        protected void OnFunctionCall(FlashPlayerExternalInterfaceEventArgs e)
        {
            if (FunctionCall != null)
            {
                FunctionCall(this, e);
            }
        }
    }
}
