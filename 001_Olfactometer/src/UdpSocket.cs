/*
 * Wraps a UdpClient bound to a local address and port, which starts receiving as soon as it is
 * constructed. Each received datagram re-arms the next receive before raising IncomingEvent with
 * the bytes and sender, so handlers run on the receive callback thread. Send and the receive loop
 * both treat ObjectDisposedException as the normal end after Dispose closes the client.
 */
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System;
using Olfactometer.Networking;

namespace Olfactometer
{
    public sealed class UdpSocket : IDisposable
    {
        /// <summary>
        /// Shared by all instances and enabled at every level, including the Verbose logging done
        /// for each datagram.
        /// </summary>
        public static readonly TraceSource Log = new TraceSource("EvoNetwork", SourceLevels.All);

        private UdpClient _socket;

        public UdpSocket(IPAddress localIP, int port, string purpose)
        {
            IPEndPoint localEP = new IPEndPoint(localIP, port);
            _socket = new UdpClient(localEP);
            // Receiving starts here, so subscribers attached to IncomingEvent after construction
            // can miss datagrams that arrive first.
            _socket.BeginReceive(ReceiveCallback, null);
            Log.TraceEvent(TraceEventType.Information, 0, "Socket bound at {0}, purpose {1}", localEP.ToString(), purpose);
        }

        public async Task<bool> Send(byte[] datagram, IPEndPoint target)
        {
            if (_socket != null)
            {
                try
                {
                    int cnt = await _socket.SendAsync(datagram, datagram.Length, target);
                    // A partial send counts as failure, and the method also returns false after
                    // Dispose or when _socket is null.
                    return cnt == datagram.Length;
                }
                catch (ObjectDisposedException)
                {
                    // closed by Dispose
                }
            }
            return false;
        }

        public event EventHandler<IncomingEventArgs> IncomingEvent;
        
        public void Dispose()
        {
            try
            {
                Log.TraceEvent(TraceEventType.Information, 0, "shutting down socket");
                _socket.Close();
            }
            catch (SocketException ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "failed to release socket {0}", ex.Message);
            }
            catch (Exception ex)
            {
                Log.TraceEvent(TraceEventType.Error, 0, "exception during socket shutdown: {0} - {1}", ex, ex.Message);
            }
        }

        private void OnIncomingEvent(IncomingEventArgs e)
        {
            if (IncomingEvent != null)
                IncomingEvent(this, e);
        }

        private void ReceiveCallback(IAsyncResult asyncResult)
        {
            IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // EndReceive overwrites source with the sender's endpoint.
                byte[] datagram = _socket.EndReceive(asyncResult, ref source);
                Log.TraceEvent(TraceEventType.Verbose, 0, "Received datagram with length = {0}", datagram.Length);
                // The next receive is queued before handlers run, so a handler that throws is only
                // logged by the catch below and does not stop the loop.
                _socket.BeginReceive(ReceiveCallback, null);
                OnIncomingEvent(new IncomingEventArgs(datagram, source));
            }
            catch (ObjectDisposedException)
            {
                // happens normally on app shut down
                Log.TraceEvent(TraceEventType.Information, 0, "Halted EndReceive due to disposing...");
            }
            catch (SocketException ex)
            {
                // A transient error, such as a reset reported for an earlier send to a closed
                // port, ends only this receive: the next one is queued.
                Log.TraceEvent(TraceEventType.Error, 0, "Error while receiving {0}", ex.Message);
                _socket.BeginReceive(ReceiveCallback, null);
            }
            catch (Exception ex)
            {
                // Other exceptions queue no new receive, so reception ends unless the failure came
                // from a handler after re-arming.
                Log.TraceEvent(TraceEventType.Error, 0, "Error while receiving {0}", ex.Message);
            }
        }
    }
}
