/*
 * Event data carrying a host address, port and serial string, all three set once in the
 * constructor and read-only afterward.
 */
using System;
using System.Net;

namespace Olfactometer
{
    public class BroadcastEventArgs : EventArgs
    {
        public readonly IPAddress Host;
        public readonly int Port;
        public readonly string Serial;

        public BroadcastEventArgs(IPAddress host, int port, string serial)
        {
            Host = host;
            Port = port;
            Serial = serial;
        }
    }
}
