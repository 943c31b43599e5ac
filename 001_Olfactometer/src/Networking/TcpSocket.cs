/*
 * Wraps a TcpClient that reads continuously and cuts the byte stream into messages of exactly
 * MessageSize bytes, raising IncomingEvent for each one. Connect starts a BeginRead loop. Each
 * ReceiveCallback appends the new bytes to an accumulator, emits every complete message, keeps the
 * remainder and then re-arms the read. A zero-byte read or an IOException closes the socket and
 * raises ConnectionLost. Send writes only while the client reports connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Serilog;

namespace Olfactometer.Networking;

public class ConnectionLostEventArgs(IPEndPoint ipEndPoint) : EventArgs
{
    public IPEndPoint EndPoint { get; } = ipEndPoint;
    /// <summary>
    /// Not set here; a handler may fill it in.
    /// </summary>
    public int? SeatNumber { get; set; }
}

/// <summary>
/// TCP socket wrapper to send and receive fixed sized client requests from an IED.
/// </summary>
public class TcpSocket
{
    private static readonly ILogger Logger = Log.ForContext<TcpSocket>();
    /// <summary>
    /// Reused by every read, so each callback handles at most 1024 new bytes.
    /// </summary>
    private readonly byte[] _buf = new byte[1024];
    /// <summary>
    /// Holds bytes that do not yet form a full message, carried from one read to the next.
    /// </summary>
    private readonly List<byte> _accum = [];
    public int MessageSize { get; init; }
    private IPEndPoint? _remote;
    private TcpClient? _socket;

    public async Task Connect(IPEndPoint target)
    {
        // MessageSize must be set before connecting; with zero, the framing loop below would never
        // end.
        if (MessageSize <= 0)
            throw new InvalidOperationException($"invalid message size: {MessageSize}");

        // Bytes left over from an earlier connection belong to no message of this one.
        _accum.Clear();
        _socket = new();
        try
        {
            await _socket.ConnectAsync(target.Address, target.Port);
        }
        catch
        {
            // A failed connect closes the new client and passes the exception to the caller;
            // _remote keeps its earlier value.
            _socket.Close();
            throw;
        }

        var stream = _socket.GetStream();
        Logger.Information("Connected to {IpEndPoint}", target);
        _remote = target;
        // The stream travels as AsyncState so the callback can end this read and start the next
        // one.
        stream.BeginRead(_buf, 0, _buf.Length, ReceiveCallback, stream);
    }

    private void ReceiveCallback(IAsyncResult result)
    {
        try
        {
            if (result.AsyncState is not NetworkStream stream)
                return;

            var readCount = stream.EndRead(result);
            // A read of zero bytes means the peer closed its side of the stream.
            if (readCount == 0)
            {
                Logger.Warning("zero read, connection closed by peer(?)");

                Disconnect();
                ConnectionLost?.Invoke(this, new(_remote!));

                return;
            }

            _accum.AddRange(_buf.Take(readCount));
            // With MessageSize 4 and 6 bytes buffered, one message goes out and 2 bytes wait. With
            // MessageSize 1, a 3-byte read yields three events.
            while (_accum.Count >= MessageSize)
            {
                var data = _accum.Take(MessageSize).ToArray();

                Logger.Debug("forwarding {MessageSize} bytes from {IpEndPoint}, Buffer has {ReadCount}",
                    MessageSize, _remote, readCount);

                // remove first MessageSize samples from accumulator.
                _accum.RemoveRange(0, MessageSize);
                OnIncomingEvent(new(data, _remote!));
            }

            // The read is re-armed only after draining, so callbacks never overlap on the shared
            // buffer and accumulator.
            stream.BeginRead(_buf, 0, _buf.Length, ReceiveCallback, stream);
        }
        catch (System.IO.IOException ioEx)
        {
            Logger.Error("io Ex in receive {IOExMessage}, raising connection lost", ioEx.Message);
            Disconnect();
            ConnectionLost?.Invoke(this, new(_remote!));
        }
        catch (Exception ex)
        {
            // Other errors are only logged, and the read is not re-armed, so no further data
            // arrives on this socket.
            Logger.Error("Error during received {EMessage}", ex.Message);
        }
    }

    public event EventHandler<ConnectionLostEventArgs>? ConnectionLost;

    public void Disconnect()
    {
        try
        {
            Logger.Information("Closing socket with end point {IpEndPoint}", _remote);
            // Before any Connect, _socket is null; the exception this raises is caught and logged
            // below.
            _socket!.Close();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error while closing socket {EMessage}", ex.Message);
        }
    }

    /// <summary>
    /// async void: callers cannot await the write, and failures show up only as log entries or
    /// ConnectionLost.
    /// </summary>
    public async void Send(byte[] buffer)
    {
        try
        {
            if (_socket?.Connected == true)
            {
                var stream = _socket.GetStream();
                await stream.WriteAsync(buffer);
                await stream.FlushAsync();
                return;
            }

            Logger.Warning("Request to send for disconnected or null socket");
        }
        catch (System.IO.IOException ioEx)
        {
            Logger.Error(ioEx, "ioEx (send) {IOExMessage}, raising connection lost", ioEx.Message);
            ConnectionLost?.Invoke(this, new(_remote!));
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "exception while sending {EMessage}", ex.Message);
        }
    }

    /// <summary>
    /// Indicates incoming given from remote internet endpoint.
    /// </summary>
    public event EventHandler<IncomingEventArgs> IncomingEvent;

    /// <summary>
    /// A handler's fault is logged, so it neither drops the messages behind it nor stops the read
    /// loop.
    /// </summary>
    private void OnIncomingEvent(IncomingEventArgs e)
    {
        try
        {
            IncomingEvent?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error in a handler of incoming data {EMessage}", ex.Message);
        }
    }
}
