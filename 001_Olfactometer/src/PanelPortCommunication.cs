/*
 * Talks to seat panels over the network, using UDP broadcast for discovery on one port and one TCP
 * connection per panel on another. Broadcast closes every open connection, sends the serial to the
 * broadcast address and, after a delay, raises BroadcastReplyEvent for each reply it can parse.
 * Connect opens a TcpSocket per seat host and stores it under the host's address string. Each byte
 * received on a connection becomes a ButtonEvent, lost connections are passed on as
 * ConnectionLost, and ChangeProperty writes a framed property update to one connected panel.
 */
namespace Olfactometer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    ///     client side implementation of the panel communication, supports multiple panels running independent
    ///     firmware version v4
    /// </summary>
    public sealed class PanelPortCommunication : IDisposable
    {
        #region static fields

        public static readonly int PanelDiscoverPort = 50020;

        public static readonly int PanelControlPort = 50021;

        private static readonly log4net.ILog
            Logger = log4net.LogManager.GetLogger(typeof(PanelPortCommunication).Name);

        #endregion

        /// <summary>
        /// Keyed by IPAddress.ToString(), so Connect and ChangeProperty must build the key the same
        /// way; one entry per host.
        /// </summary>
        private readonly ConcurrentDictionary<string, TcpSocket> _connections =
            new ConcurrentDictionary<string, TcpSocket>();

        /// <summary>
        /// Local address the discovery UDP client binds to, with an OS-chosen port.
        /// </summary>
        private IPAddress _address;

        public PanelPortCommunication(IPAddress address)
        {
            _address = address;
        }

        public event EventHandler<BroadcastReplyEventArgs> BroadcastReplyEvent;

        public event EventHandler<ButtonEventArgs> ButtonEvent;

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public void Dispose()
        {
            CloseConnections();
        }

        public void ChangeProperty(
            IPAddress ipaddr,
            string objectName,
            string propertyName,
            string value)
        {
            // A panel without an open connection is skipped without a log entry.
            if (!_connections.ContainsKey(ipaddr.ToString()))
            {
                return;
            }

            if (objectName.Length == 0 || propertyName.Length == 0 || value.Length == 0)
            {
                Logger.Warn("Attempt to send empty change property event, ignoring.");
                return;
            }

            // Each UTF-8 field is wrapped in byte-4 delimiters, so the fields "a", "b" and "c"
            // give the seven bytes 4 'a' 4 'b' 4 'c' 4.
            var buf = new List<byte>();
            buf.Add(4);
            buf.AddRange(Encoding.UTF8.GetBytes(objectName));
            buf.Add(4);
            buf.AddRange(Encoding.UTF8.GetBytes(propertyName));
            buf.Add(4);
            buf.AddRange(Encoding.UTF8.GetBytes(value));
            buf.Add(4);

            _connections[ipaddr.ToString()].Send(buf.ToArray());
        }

        public async Task Connect(SeatDescriptor seat)
        {
            // A second Connect for the same host first disconnects the old socket; a failure there
            // is only logged, and the new socket still replaces the entry.
            if (_connections.ContainsKey(seat.Host.ToString()))
            {
                Logger.Warn("overwriting connection entry, try to close existing tcp connection");
                TcpSocket existingConn = _connections[seat.Host.ToString()];

                try
                {
                    existingConn.Disconnect();
                }
                catch (Exception e)
                {
                    Logger.Error("failed to disconnect existing tcp connection " + e.Message);
                }
            }

            // MessageSize 1 makes TcpSocket forward every received byte as its own message, which
            // the incoming handler turns into one button code.
            _connections[seat.Host.ToString()] = new TcpSocket { MessageSize = 1 };

            // Handlers are attached only after the connection succeeds; if the connect throws,
            // none are attached and the exception reaches the caller.
            await _connections[seat.Host.ToString()].Connect(new IPEndPoint(seat.Host, PanelControlPort));

            _connections[seat.Host.ToString()].IncomingEvent += PanelPortCommunication_IncomingEvent;
            _connections[seat.Host.ToString()].ConnectionLost += PanelPortCommunication_ConnectionLost;
        }

        private void PanelPortCommunication_ConnectionLost(object sender, ConnectionLostEventArgs e)
        {
            // Only KeyNotFoundException and ArgumentNullException from subscribers are caught
            // here; anything else goes back into the TcpSocket that raised the event.
            try
            {
                Logger.Error($"Connection lost to port {e.EndPoint.Address}");
                ConnectionLost?.Invoke(this, e);
            }
            catch (Exception ex) when (ex is KeyNotFoundException || ex is ArgumentNullException)
            {
                Logger.Error("connection lost to unknown seat");
            }
        }

        /// <summary>
        /// With a message size of 1 the message holds a single byte, which becomes a button number
        /// from 0 to 255.
        /// </summary>
        private void PanelPortCommunication_IncomingEvent(object sender, IncomingEventArgs e)
        {
            // raise button event
            OnButtonEvent(new ButtonEventArgs(e.RemoteHost.Address, e.NetworkMessage.First()));
        }

        /// <summary>
        ///     discover panels running firmware v4, will raise an event for each responding panel
        /// </summary>
        public async void Broadcast(string serial, bool wait = false)
        {
            // Discovery starts from no connections, so every panel has to be connected again after
            // the replies arrive.
            CloseConnections();

            if (wait)
            {
                // wait adds a 350 ms pause between closing the connections and sending the
                // broadcast.
                await Task.Delay(350);
            }

            var discoverTask = new Task(() =>
            {
                // Port 0 lets the OS pick the source port; replies come back to this same client.
                UdpClient udpClient = new UdpClient(new IPEndPoint(_address, 0));

                Logger.Info($"Sending panel broadcast with serial {serial}");
                // The serial is sent as its ASCII bytes with nothing around them.
                byte[] buffer = Encoding.ASCII.GetBytes(serial);

                try
                {
                    udpClient.Send(buffer, buffer.Length, new IPEndPoint(IPAddress.Broadcast, PanelDiscoverPort));
                }
                catch (SocketException ex)
                {
                    // No replies to wait for; nothing awaits this method, so the failure ends here.
                    Logger.Error("failed to send panel broadcast " + ex.Message);
                    udpClient.Close();
                    return;
                }

                // otherwise it's dropped by the OS before we processed the return
                Task.Delay(TimeSpan.FromMilliseconds(500)).ContinueWith(antec =>
                {
                    Logger.Info($"UDP client has {udpClient.Available} bytes available.");

                    // Drains only the datagrams already queued when the delay ends; anything
                    // arriving later is not read before the client closes.
                    while (udpClient.Available > 0)
                    {
                        IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                        try
                        {
                            byte[] recv = udpClient.Receive(ref ep);
                            // A reply is the seat number in byte 0 followed by the ASCII serial,
                            // so a reply starting with byte 3 reports seat 3. A zero-length reply
                            // makes recv[0] throw; that is logged and the loop moves on to the
                            // next datagram.
                            var seat = recv[0];
                            var actualSerial = Encoding.ASCII.GetString(recv.Skip(1).ToArray());

                            Logger.Info($"Broadcast reply from {actualSerial}, Seat = {seat}");
                            OnBroadcastReplyEvent(new BroadcastReplyEventArgs(ep.Address, actualSerial, seat));
                        }
                        catch (Exception ex)
                        {
                            Logger.Info("Error while receiving and parsing panel broadcast replies " + ex.Message);
                        }
                    }

                    udpClient.Close();
                });
            });

            // Awaiting discoverTask waits only for the send and for scheduling the delayed read;
            // replies are handled about 500 ms later, after Broadcast has returned.
            discoverTask.Start();
            await discoverTask;
        }

        private void CloseConnections()
        {
            foreach (TcpSocket connection in _connections.Values)
            {
                try
                {
                    connection.Disconnect();
                    connection.IncomingEvent -= PanelPortCommunication_IncomingEvent;
                    connection.ConnectionLost -= PanelPortCommunication_ConnectionLost;
                }
                catch (Exception e)
                {
                    Logger.Warn($"failed to close connection {connection}, {e.Message}");
                }
            }

            // The dictionary is emptied even when closing some connections failed.
            _connections.Clear();
        }

        private void OnBroadcastReplyEvent(BroadcastReplyEventArgs e)
        {
            BroadcastReplyEvent?.Invoke(this, e);
        }

        private void OnButtonEvent(ButtonEventArgs e)
        {
            ButtonEvent?.Invoke(this, e);
        }
    }

    public class BroadcastReplyEventArgs : EventArgs
    {
        public readonly IPAddress Host;

        public readonly string Serial;

        public int Seat;

        public BroadcastReplyEventArgs(IPAddress host, string serial, int seat)
        {
            Host = host;
            Serial = serial;
            Seat = seat;
        }

        public override string ToString()
        {
            return $"Host {Host}, Serial {Serial}, Seat {Seat}";
        }
    }

    public class ButtonEventArgs : EventArgs
    {
        public readonly IPAddress Host;
        public readonly int Button;

        public ButtonEventArgs(IPAddress host, int button)
        {
            Host = host;
            Button = button;
        }
    }
}
