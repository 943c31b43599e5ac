/*
 * Listens for UDP datagrams on port 54321 on all interfaces and forwards each two-byte datagram to
 * the seat aggregate as a seat and button pair. Activate starts the receive loop on a task, and
 * Deactivate cancels the token and closes the socket. The loop never checks the token, so it ends
 * only when a receive throws, for example after the socket has been closed.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using log4net;
using Olfactometer.TouchInterface;

namespace Olfactometer.Evo
{
    public class VirtualSeatService
    {
        private readonly UdpClient _udpClient;

        public const int ReceivePort = 54321;
        private static readonly ILog _logger = LogManager.GetLogger(nameof(VirtualSeatService));
        private readonly SeatAggregateBase _seats;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        
        public VirtualSeatService(SeatAggregateBase seats)
        {
            // Binding happens in the constructor, so a second instance on the same port fails here
            // with a SocketException.
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, ReceivePort));
            _seats = seats;
        }

        public void Activate()
        {
            // The token only prevents the task from starting if it is already cancelled, and it
            // does not stop a running loop.
            Task.Factory.StartNew(ReceiveTask, _cancellationTokenSource.Token);
        }

        public void Deactivate()
        {
            try
            {
                _cancellationTokenSource?.Cancel();
                _udpClient.Close();
            }
            catch (System.Exception ex)
            {
                _logger.Warn("Failed to close/dispose VirtualSeatService Socket " + ex.Message);
            }
        }

        private async Task ReceiveTask()
        {
            _logger.Info("Receive Task up and running...");
            try
            {
                while(true) { 
                    var result = await _udpClient.ReceiveAsync();

                    // Only datagrams of exactly two bytes are forwarded, for example {2, 5}, which
                    // calls TriggerSeatEvent(2, 5); datagrams of any other length are logged and
                    // dropped.
                    if (result.Buffer.Count() == 2)
                    {

                        var seat = result.Buffer[0];
                        var button = result.Buffer[1];

                        // With a null aggregate the datagram is silently dropped, but the log line
                        // below is still written.
                        _seats?.TriggerSeatEvent(seat, button);
                        _logger.Info($"Forwarding virtual reply for seat {seat}, code {button}");
                        
                    }
                    else
                    {
                        _logger.Warn($"unexpected buffer size (is {result.Buffer.Count()}, expected 2.");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends the loop, and nothing restarts receiving afterwards.
                _logger.Error("Error in Virtual seat service task", ex);
            }
        }


        
    }

    public class VirtualReply
    {
        private readonly byte[] _data;

        public VirtualReply(byte[] data)
        {
            _data = data;
        }

    }
}
