/*
 * Event data for a dropped connection: the remote end point, fixed at construction, and an
 * optional seat number that is null until assigned.
 */
namespace Olfactometer
{
    using System;
    using System.Net;

    public class ConnectionLostEventArgs : EventArgs
    {
        public IPEndPoint EndPoint { get; }
        public int? SeatNumber { get; set; }

        public ConnectionLostEventArgs(IPEndPoint ipEndPoint)
        {
            EndPoint = ipEndPoint;
        }
    }
}
