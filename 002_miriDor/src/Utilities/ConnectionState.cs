/*
 * Bit flags that describe the state of an internet connection. Each value is a power of two, so
 * several can be combined. The value 0x8 is left unassigned.
 */
using System;

namespace miriDor.Utilities
{
    [Flags]
    internal enum ConnectionState
    {
        INTERNET_CONNECTION_MODEM = 1,
        INTERNET_CONNECTION_LAN = 2,
        INTERNET_CONNECTION_PROXY = 4,
        INTERNET_RAS_INSTALLED = 0x10,
        INTERNET_CONNECTION_OFFLINE = 0x20,
        INTERNET_CONNECTION_CONFIGURED = 0x40
    }
}
