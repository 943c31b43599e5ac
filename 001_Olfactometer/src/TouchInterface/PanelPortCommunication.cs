/*
 * Talks to seat panels over two ports. A UDP broadcast on the discovery port finds seats, and one
 * TCP connection per seat on the control port carries button presses in and property changes out.
 * Broadcast first closes every TCP connection, then sends the serial as ASCII and raises
 * BroadcastReplyEvent for each reply. Connect opens a TcpSocket per seat, keyed by the host
 * address text, with one-byte messages that are raised as ButtonEvent. ChangeProperty frames
 * object, property and value between 0x04 bytes and sends them to the seat at the given address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Olfactometer.Networking;
using Serilog;

namespace Olfactometer.TouchInterface;

public sealed class PanelPortCommunication(IPAddress address) : IDisposable
{
    private static readonly ILogger Logger = Log.ForContext<PanelPortCommunication>();

    private IPAddress _serverIpAddress = address;

    private const int PanelDiscoverPort = 50020;
    private const int PanelControlPort = 50021;

    /// <summary>
    /// Keyed by the string form of the host IP; Connect, ChangeProperty and CloseConnections all
    /// use that same key.
    /// </summary>
    private readonly ConcurrentDictionary<string, TcpSocket> _connections = new();

    public event EventHandler<BroadcastReplyEventArgs>? BroadcastReplyEvent;
    public event EventHandler<ButtonEventArgs>? ButtonEvent;
    public event EventHandler<ConnectionLostEventArgs>? ConnectionLost;

    public void Dispose()
    {
        CloseConnections();
    }

    public void ChangeProperty(IPAddress ipaddr, string objectName, string propertyName, string value)
    {
        // Addresses with no open connection are dropped without a log entry.
        if (!_connections.ContainsKey(ipaddr.ToString()))
            return; // no matching connection

        // An empty object, property or value would leave adjacent 0x04 separators with nothing
        // between them.
        if (objectName.Length == 0 || propertyName.Length == 0 || value.Length == 0)
        {
            Logger.Warning("Attempt to send empty change property event, ignoring.");
            return; // invalid message, exit.
        }

        // Frame layout is 0x04, object, 0x04, property, 0x04, value, 0x04. For example, "a", "b",
        // "c" gives 04 61 04 62 04 63 04.
        var payload = new List<byte>
        {
            0x04,
        };
        payload.AddRange(Encoding.UTF8.GetBytes(objectName));
        payload.Add(0x04);
        payload.AddRange(Encoding.UTF8.GetBytes(propertyName));
        payload.Add(0x04);
        payload.AddRange(Encoding.UTF8.GetBytes(value));
        payload.Add(0x04);
        _connections[ipaddr.ToString()].Send(payload.ToArray());
    }

    public async Task Connect(SeatDescriptor seat)
    {
        // A socket already held for this host is closed before a new one replaces it in the
        // dictionary.
        if (_connections.ContainsKey(seat.Host.ToString()))
        {
            Logger.Warning("overwriting connection entry, try to close existing tcp connection");
            var existing = _connections[seat.Host.ToString()];
            try
            {
                existing.Disconnect();
            }
            catch (Exception ex)
            {
                Logger.Error("failed to disconnect existing tcp connection {ExpMessage}", ex.Message);
            }
        }

        // With MessageSize 1, each byte from the panel becomes its own message: one button code.
        _connections[seat.Host.ToString()] = new TcpSocket
        {
            MessageSize = 1
        };
        await _connections[seat.Host.ToString()].Connect(new IPEndPoint(seat.Host, PanelControlPort));

        // Both subscriptions made here are removed again in CloseConnections.
        _connections[seat.Host.ToString()].IncomingEvent += PanelPortCommunication_IncomingEvent;
        _connections[seat.Host.ToString()].ConnectionLost += PanelPortCommunication_ConnectionLost;
    }

    private void PanelPortCommunication_ConnectionLost(object? sender, ConnectionLostEventArgs e)
    {
        try
        {
            Logger.Error("Connection lost to port {EndPointAddress}", e.EndPoint.Address);
            ConnectionLost?.Invoke(this, e);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or ArgumentNullException)
        {
            Logger.Error("connection lost to unknown seat");
        }
    }

    private void PanelPortCommunication_IncomingEvent(object? sender, IncomingEventArgs e)
    {
        // Messages are one byte long, so First() is the whole button code, and the sender's
        // address identifies the seat.
        OnButtonEvent(new ButtonEventArgs(e.RemoteHost.Address, e.NetworkMessage.First()));
    }

    /// <summary>
    /// Issue a broadcast on the panel network to detect seats.
    /// </summary>
    /// <param name="serial">broadcast serial to which seats should reply.</param>
    /// <param name="wait">true to wait before sending broadcast.</param>
    public async Task Broadcast(string serial, bool wait = false)
    {
        // Discovery starts with no open panel connections, so seats must be connected again after
        // the replies arrive. When wait is set, the broadcast goes out 350 ms later.
        CloseConnections();

        if (wait)
        {
            await Task.Delay(350);
        }

        var seatDiscoveryWorker = new Task(() =>
        {
            // Binding to the server address with an OS-chosen port sends the broadcast from that
            // interface and brings replies back to this socket.
            var udpClient = new UdpClient(new IPEndPoint(_serverIpAddress, 0));

            Logger.Information("Sending panel broadcast with serial {Serial}", serial);

            var bytes = Encoding.ASCII.GetBytes(serial);
            try
            {
                // On a send failure the client is closed and the exception ends the worker task,
                // so it reaches the awaiting caller.
                udpClient.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Broadcast, PanelDiscoverPort));
            }
            catch
            {
                // no replies to wait for: the client is closed here
                udpClient.Close();
                throw;
            }

            // Replies are collected once, 500 ms after sending. The worker task, and so Broadcast,
            // completes without waiting for this continuation, so BroadcastReplyEvent fires after
            // Broadcast has returned.
            Task.Delay(TimeSpan.FromMilliseconds(500))
                .ContinueWith((_) =>
                {
                    Logger.Information("UDP client has {UdpClientAvailable} bytes available.", udpClient.Available);
                    // Reads only datagrams already queued at that moment; any that arrive later
                    // are not read before the client closes.
                    while (udpClient.Available > 0)
                    {
                        var remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

                        try
                        {
                            var data = udpClient.Receive(ref remoteEndPoint);
                            // Reply layout: byte 0 is the seat number and the remaining bytes are
                            // the ASCII serial. An empty datagram fails here and ends up in the
                            // catch below.
                            var seat = data[0];

                            string remoteSerial =
                                Encoding.ASCII.GetString(data.Skip(1).ToArray());

                            Logger.Information("Broadcast reply from {RemoteSerial}, Seat = {Seat}", remoteSerial, seat);
                            OnBroadcastReplyEvent(new BroadcastReplyEventArgs(remoteEndPoint.Address, remoteSerial,
                                seat));
                        }
                        catch (Exception ex)
                        {
                            // A malformed reply is logged, and the loop goes on to the next queued
                            // datagram.
                            Logger.Information("Error while receiving and parsing panel broadcast replies {ErrMessage}",
                                ex.Message);
                        }
                    }

                    udpClient.Close();
                });
        });

        seatDiscoveryWorker.Start();
        await seatDiscoveryWorker;
    }

    private void CloseConnections()
    {
        // Each socket is disconnected and unhooked; a failure on one is logged and the others are
        // still closed.
        foreach (var connection in _connections.Values)
        {
            try
            {
                connection.Disconnect();
                connection.IncomingEvent -= PanelPortCommunication_IncomingEvent;
                connection.ConnectionLost -= PanelPortCommunication_ConnectionLost;
            }
            catch (Exception ex)
            {
                Logger.Warning("failed to close connection {TcpSocket}, {EMessage}", connection, ex.Message);
            }
        }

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

/// <summary>
/// button event as received on panel port
/// </summary>
public class ButtonEventArgs(IPAddress host, int button) : EventArgs
{
    public readonly IPAddress Host = host;
    public readonly int Button = button;
}

/// <summary>
/// Seat detection reply
/// </summary>
public class BroadcastReplyEventArgs(IPAddress host, string serial, int seat) : EventArgs
{
    public readonly IPAddress Host = host;
    public readonly string Serial = serial;
    public readonly int Seat = seat;

    public override string ToString()
    {
        return $"Host {Host}, Serial {Serial}, Seat {Seat}";
    }
}
