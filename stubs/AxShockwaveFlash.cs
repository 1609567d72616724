// Stand-in for the Flash Player ActiveX control (AxShockwaveFlashObjects), which no machine here
// has. Mono has no COM and cannot construct an AxHost, so this is a plain Control. The skin movie
// cannot be had either, so whoever hosts the control plays the movie's part: MovieLoading tells it
// which player loads which movie, MovieCallback answers CallFunction, and RaiseFlashCall calls out
// of the movie as its ExternalInterface.call does.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
    public delegate void _IShockwaveFlashEvents_FlashCallEventHandler(object sender, _IShockwaveFlashEvents_FlashCallEvent e);

    public class _IShockwaveFlashEvents_FlashCallEvent
    {
        public string request;

        public _IShockwaveFlashEvents_FlashCallEvent(string request)
        {
            this.request = request;
        }
    }

    public class AxShockwaveFlash : Control, ISupportInitialize
    {
        private string _returnValue;

        /// <summary>
        /// Raised by LoadMovie with the player and the movie's url; a null url unloads the movie.
        /// </summary>
        public static event Action<AxShockwaveFlash, string> MovieLoading;

        public event _IShockwaveFlashEvents_FlashCallEventHandler FlashCall;

        public string AllowScriptAccess { get; set; }
        public int BackgroundColor { get; set; }
        public AxHost.State OcxState { get; set; }

        /// <summary>
        /// The movie's side of ExternalInterface: takes the request XML, returns the reply XML.
        /// </summary>
        public Func<string, string> MovieCallback { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void LoadMovie(int layer, string url)
        {
            if (MovieLoading != null)
            {
                MovieLoading(this, url);
            }
        }

        /// <summary>
        /// With no movie callback set, the call fails as the real player's does.
        /// </summary>
        public string CallFunction(string request)
        {
            if (MovieCallback == null)
            {
                throw new COMException("Error HRESULT E_FAIL has been returned from a call to a COM component.", unchecked((int)0x80004005));
            }
            return MovieCallback(request);
        }

        public void SetReturnValue(string returnValue)
        {
            _returnValue = returnValue;
        }

        /// <summary>
        /// Raises FlashCall with the request and returns what its handler passed to SetReturnValue.
        /// </summary>
        public string RaiseFlashCall(string request)
        {
            _returnValue = null;
            if (FlashCall != null)
            {
                FlashCall(this, new _IShockwaveFlashEvents_FlashCallEvent(request));
            }
            return _returnValue;
        }
    }
}
