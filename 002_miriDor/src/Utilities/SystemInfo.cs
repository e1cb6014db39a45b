/*
 * Reports internet connectivity through the WinINet InternetGetConnectedState call.
 */
using System;
using System.Runtime.InteropServices;

namespace miriDor.Utilities
{
    public static class SystemInfo
    {
        
        [DllImport("wininet.dll", CharSet = CharSet.Auto)]
        private extern static bool InternetGetConnectedState(ref ConnectionState lpdwFlags, int dwReserved);

        /// <summary>
        /// Callers can replace this delegate; the returned flags are discarded.
        /// </summary>
        public static Func<bool> IsInternetConnected = () =>
        {
            ConnectionState flags = 0;
            return InternetGetConnectedState(ref flags, 0);
        };
    }
}
