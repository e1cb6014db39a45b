using System;
using System.Runtime.InteropServices;

namespace miriDor.Utilities
{
    public enum ConnectionState : int
    {
        Modem = 0x1,
        Lan = 0x2,
        Proxy = 0x4,
        RasInstalled = 0x10,
        Offline = 0x20,
        Configured = 0x40
    }
    public static class SystemInfo
    {
        
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private extern static bool InternetGetConnectedState(ref ConnectionState lpdwFlags, int dwReserved);

        public static Func<bool> IsInternetConnected = () =>
        {
            ConnectionState flags = 0;
            return InternetGetConnectedState(ref flags, 0);
        };
    }
}
