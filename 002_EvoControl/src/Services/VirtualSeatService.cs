/*
 * Listens on UDP port 54321 on all interfaces for two-byte packets and forwards each as a seat
 * number and code to the device's seat aggregate. Activate starts the receive loop on a background
 * task with a fresh cancellation source, and Deactivate cancels that source. IsRunning is set once
 * the socket is bound and cleared when the loop ends, whether by cancellation or by an error.
 */
using System.Net;
using System.Net.Sockets;
using Olfactometer.Base;
using Serilog;

namespace EvoControl.Services
{
    public class VirtualSeatService(Device device)
    {
        const int ReceivePort = 54321;

        private CancellationTokenSource _cancellationTokenSource;

        private static readonly ILogger Logger = Log.ForContext<VirtualSeatService>();

        public void Activate()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            Task.Factory.StartNew(() => ReceiveTask(device.SeatAggregate, _cancellationTokenSource.Token), _cancellationTokenSource.Token);
        }

        public bool IsRunning { get; set; }

        public void Deactivate()
        {
            try
            {
                Logger.Error("V-Seat stopping");
                _cancellationTokenSource?.Cancel();
            }
            catch (Exception)
            {
            }
            finally
            {
                IsRunning = false;
            }
        }

        private async Task ReceiveTask(Olfactometer.TouchInterface.SeatAggregateBase seatAggregate, CancellationToken token)
        {
            try
            {
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, ReceivePort);
                using (var udpClient = new UdpClient(ipEndPoint))
                {
                    IsRunning = true;
                    while (!token.IsCancellationRequested)
                    {
                        // Cancelling the token aborts this wait with an exception, so a stop
                        // normally leaves through the catch block rather than through the loop
                        // test, logging an error before the stop message.
                        var receiveResult = await udpClient.ReceiveAsync(token);
                        // Packets of any length other than two bytes are dropped silently.
                        if (receiveResult.Buffer.Length != 2)
                            continue;

                        var seat = receiveResult.Buffer[0];
                        var code = receiveResult.Buffer[1];

                        seatAggregate?.TriggerSeatEvent(seat, code);
                    }
                    udpClient.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "V-Seat service error");
            }
            IsRunning = false;
            Logger.Information("V-Seat service stopped naturally...");
        }
    }
}
