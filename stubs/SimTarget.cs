// Stand-in for the running simulator target (SimTargetManagement.Core), an emulated device that
// cannot be had here. InvokeProxy answers through PluginFunction, which its caller sets; the two
// Raise methods raise the target's two events.
using System;

namespace SimTargetManagement.Core
{
    public enum ScreenClsid
    {
        AEECLSID_DISPLAY1 = 0x1001,
        AEECLSID_DISPLAY2 = 0x1002,
        AEECLSID_DISPLAY3 = 0x1003,
        AEECLSID_DISPLAY4 = 0x1004,
        Primary = AEECLSID_DISPLAY1,
        Secondary = AEECLSID_DISPLAY2,
        Tertiary = AEECLSID_DISPLAY3,
        Full = 0x1005
    }

    public enum TargetStatus
    {
        Unknown,
        Initialized
    }

    public class TargetStatusEventArgs : EventArgs
    {
        public TargetStatus Status { get; set; }
    }

    public class PluginPropertyChangedEventArgs : EventArgs
    {
        public int ProxyID { get; set; }
        public string Field { get; set; }
    }

    /// <summary>
    /// One frame of a display: BitArray holds Height rows of Width 32bpp pixels.
    /// </summary>
    public class ScreenUpdateEventArgs : EventArgs
    {
        public ScreenClsid ScreenClsid { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Rotation { get; set; }
        public byte[] BitArray { get; set; }
    }

    public class SimTarget
    {
        public event EventHandler<PluginPropertyChangedEventArgs> PluginPropertyUpdateReceived;
        public event EventHandler<TargetStatusEventArgs> TargetStatusUpdated;

        /// <summary>
        /// The plug-ins' side: takes plug-in id, method id and arguments, returns the answer.
        /// </summary>
        public Func<uint, uint, string, string> PluginFunction { get; set; }

        public string InvokeProxy(uint pluginId, uint methodId, string arguments)
        {
            return PluginFunction == null ? string.Empty : PluginFunction(pluginId, methodId, arguments);
        }

        public void RaisePluginPropertyUpdate(int proxyId, string field)
        {
            if (PluginPropertyUpdateReceived != null)
            {
                PluginPropertyUpdateReceived(this, new PluginPropertyChangedEventArgs { ProxyID = proxyId, Field = field });
            }
        }

        public void RaiseTargetStatus(TargetStatus status)
        {
            if (TargetStatusUpdated != null)
            {
                TargetStatusUpdated(this, new TargetStatusEventArgs { Status = status });
            }
        }
    }
}
