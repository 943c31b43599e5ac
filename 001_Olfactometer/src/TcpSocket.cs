/*
 * Wraps a TcpClient that reads continuously and cuts the byte stream into fixed-size messages.
 * Connect opens the connection and starts a read loop; each callback appends the new bytes, raises
 * IncomingEvent for every complete message of MessageSize bytes, and starts the next read. A
 * zero-byte read or an I/O error closes the socket and raises ConnectionLost. Send writes only
 * while the client reports itself connected.
 */
namespace Olfactometer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;

    using log4net;

    public class TcpSocket
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TcpSocket).Name);

        /// <summary>
        /// Receive buffer reused by every read; accum holds the bytes that do not yet form a whole
        /// message.
        /// </summary>
        private readonly byte[] _buf = new byte[1024];
        private readonly List<byte> accum = new List<byte>();
        private TcpClient _socket;
        private IPEndPoint Remote;

        public int MessageSize { get; set; }

        public async Task Connect(IPEndPoint target)
        {
            // A size of zero would keep the framing loop below from ever finishing, since every
            // count is at least zero.
            if (MessageSize <= 0)
            {
                throw new InvalidOperationException($"invalid message size: {MessageSize}");
            }

            // Bytes left over from an earlier connection belong to no message of this one.
            accum.Clear();
            _socket = new TcpClient();
            try
            {
                await _socket.ConnectAsync(target.Address, target.Port);
            }
            catch
            {
                _socket.Close();
                throw;
            }

            NetworkStream stream = _socket.GetStream();

            Logger.Info($"Connected to {target}");

            // Remote is set only after a successful connect, and ConnectionLost events report it.
            this.Remote = target;

            // The stream is passed as the async state so the callback can end this read and start
            // the next one.
            stream.BeginRead(_buf, 0, _buf.Length, ReceiveCallback, stream);
        }

        private void ReceiveCallback(IAsyncResult result)
        {
            try
            {
                var stream = (NetworkStream)result.AsyncState;

                var bytesRead = stream.EndRead(result);

                if (bytesRead == 0)
                {
                    // this means the connection was closed from client site
                    Logger.Warn("zero read, connection closed by peer(?)");
                    Disconnect();
                    ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(this.Remote));
                    return;
                }

                // Only the first bytesRead bytes of the buffer are new; the rest holds older data.
                accum.AddRange(_buf.Take(bytesRead));

                // With MessageSize 4, a read of 6 bytes on an empty accumulator forwards one
                // 4-byte message and keeps 2 bytes for the next read; with MessageSize 1, three
                // bytes give three events.
                while (accum.Count >= MessageSize)
                {
                    // msg is complete / complete enough to be passed on
                    var msg = accum.Take(MessageSize).ToArray();
                    Logger.Debug($"forwarding {MessageSize} bytes from {Remote}, Buffer has {bytesRead}");

                    accum.RemoveRange(0, MessageSize);
                    OnIncomingEvent(new IncomingEventArgs(msg, this.Remote));
                }

                // The next read starts only after all complete messages have been forwarded, so
                // messages arrive in order.
                stream.BeginRead(_buf, 0, _buf.Length, ReceiveCallback, stream);
            }
            catch (IOException e)
            {
                Logger.Error("io Ex in receive " + e.Message + ", raising connection lost");
                Disconnect();
                ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(this.Remote));
            }
            catch (Exception e)
            {
                // Other exceptions are only logged; if one occurs before the next BeginRead, no
                // further read is started on this connection.
                Logger.Error("Error during received " + e.Message);
            }
        }

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Before Connect, _socket is null; the resulting exception is caught and logged like any
        /// other close error.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                Logger.Info($"Closing socket with end point {Remote}");
                _socket.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Error while closing socket " + e.Message);
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await the write; errors are only logged or turned
        /// into a ConnectionLost event.
        /// </summary>
        public async void Send(byte[] buffer)
        {
            try
            {
                if (_socket?.Connected == true)
                {
                    NetworkStream stream = _socket.GetStream();

                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    await stream.FlushAsync();
                }
                else
                {
                    Logger.Warn("Request to send for disconnected or null socket");
                }
            }
            catch (IOException e)
            {
                Logger.Error("ioEx (send) " + e.Message + ", raising connection lost");
                ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(this.Remote));
            }
            catch (Exception e)
            {
                Logger.Error("exception while sending " + e.Message);
            }
        }

        public event EventHandler<IncomingEventArgs> IncomingEvent;

        /// <summary>
        /// A handler's fault is logged, so it neither drops the messages behind it nor stops the
        /// read loop.
        /// </summary>
        protected void OnIncomingEvent(IncomingEventArgs e)
        {
            try
            {
                IncomingEvent?.Invoke(this, e);
            }
            catch (Exception ex)
            {
                Logger.Error("Error in a handler of incoming data " + ex.Message);
            }
        }
    }
}
