using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using Olfactometer.Base;
using Olfactometer.Networking;

namespace Olfactometer.Evo
{
    /// <summary>
    /// Daemon to process tasks for motors, outputs and memory in other classes and take care for retries/timeouts.
    /// </summary>
    public sealed class CommandQueue : IDeviceCommandQueue, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CommandQueue));

        public event EventHandler<ActorFeedbackEventArgs> ActorFeedback;
        public event EventHandler<DeviceStateEventArgs> DeviceState;

        private void OnActorFeedback(ActorFeedbackEventArgs e) => ActorFeedback?.Invoke(this, e);
        private void OnDeviceErrorEvent(DeviceStateEventArgs e) => DeviceState?.Invoke(this, e);

        /// <summary>
        ///  port for TCP communications with the device
        /// </summary>
        private const int TmcBoardPort = 50022;

        /// <summary>
        /// IPEndpoint for TCP communications (IP+port) for the TMCM-board
        /// </summary>
        private IPEndPoint _boardIPE;

        /// <summary>
        ///  TCP-communications instance
        /// </summary>
        private TcpSocket _socket;

        /// <summary>
        /// Initialize device communication queue. 
        /// </summary>
        /// <param name="target">IP address of device to send queue to</param>
        public async Task Init(IPAddress target)
        {
            // Each TMCL frame on this socket is exactly 9 bytes, so replies are split into 9-byte
            // messages before they reach OnReplyEvent.
            _socket = new TcpSocket
            {
                MessageSize = 9
            };
            // Connect is awaited before the reply handler is attached, so no reply can arrive
            // before a command has been sent.
            await _socket.Connect(new IPEndPoint(target, TmcBoardPort));
            _socket.IncomingEvent += OnReplyEvent;

            Logger.Info($"Queue up with target {target}");

            // Set up IPEndPoint for further send tasks
            _boardIPE = new IPEndPoint(target, TmcBoardPort);

            // set up timeout timer
            _timer.Elapsed += _timer_Elapsed;
            // The timer fires every 1500 ms and the limit is 2500 ms, so an overdue head is seen
            // between 2.5 and about 4 seconds after it was sent.
            _timer.Start();
        }

        /// <summary>
        /// Runs on a timer thread and takes the same lock as Enqueue and OnReplyEvent, so the head
        /// cannot be removed while it is being checked.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lock)
            {
                if (_queue.Count <= 0)
                {
                    return;
                }

                var state = _queue.Peek();
                // Timestamp is set only when SendCommand sends the head, so an entry without one
                // has not gone out yet and cannot be late.
                if (!state.Timestamp.HasValue)  // might have been handled...
                {
                    return;
                }

                var delta = DateTime.Now - state.Timestamp.Value;
                if (delta.TotalMilliseconds <= 2500)
                {
                    return; // is ok
                }
                
                // timeout handling 
                switch (_queue.Peek().Command.MotorOrBank)
                {
                    // A late command on bank 5 is dropped and the queue moves on; its initiator
                    // gets no feedback.
                    case PowerOutputs.OutputAggregateBase.AnalogInBank: // analog input...?
                        Logger.Warn("ignoring overdue pressure reading command");
                        _queue.Dequeue();
                        if (_queue.Any())
                        {
                            SendCommand();
                        }
                        break;
                    // Any other late command stays at the head and nothing else is sent, so the
                    // queue stalls after the fatal event until a matching reply arrives.
                    default:
                        var msg = $"network or device timeout, the command {state.Command} went " +
                                  $"without a reply in {delta.TotalMilliseconds} msecs.";
                        Logger.Error(msg);
                        // send to all, we cannot be sure about the target state of all pending motors
                        OnDeviceErrorEvent(new DeviceStateEventArgs
                            {
                                Message = msg,
                                Severity = DeviceStateSeverity.Fatal
                            }
                        );
                        // note that in the panelselect code pending status changed notifications may have not yet been sent...
                        // it means that after a failure we might not be able to see if any pending move was aborted...
                        break;
                }
            }
        }

        /// <summary>
        /// Target IP Address for the device to talk to
        /// </summary>
        public IPAddress Target
        {
            get => _boardIPE.Address;
            set
            {
                // The board connection follows the address: the socket is closed and connected to
                // the new one.
                _boardIPE.Address = value;
                _socket.Disconnect();
                Task.Run(() => _socket.Connect(_boardIPE)).Wait();
            }
        }
        #region IDisposable Support

        /// <summary>
        /// Dispose function to wrap up a session and disconnect from daemon
        /// </summary>
        public void Dispose()
        {
            Logger.Info("Disposing...");

            _timer.Stop();

            _socket.IncomingEvent -= OnReplyEvent;
            _socket.Disconnect();
        }
        
        #endregion IDisposable Support

        /// <summary>
        /// Enqueue a command to the device, eventually letting sender know about response
        /// </summary>
        /// <param name="sender">whose command this is</param>
        /// <param name="cmdEvent">command to enqueue and send to device</param>
        public void Enqueue(object sender, CommandEventArgs cmdEvent)
        {
            lock (_lock)
            {
                _queue.Enqueue(cmdEvent);
                // Only the first entry is sent here; later entries go out one at a time as each
                // reply or bank-5 timeout removes the head.
                if (_queue.Count == 1)
                {
                    SendCommand();
                }
            }
        }

        /// <summary>
        /// Task to run after receiving a reply from the device
        /// </summary>
        /// <param name="sender">sender of the reply</param>
        /// <param name="e">reply</param>
        private void OnReplyEvent(object sender, IncomingEventArgs e)
        {
            // Replies are matched against the head only, so the device must answer strictly in
            // send order.
            var reply = new TMCLReply {Packed = e.NetworkMessage};
            Action<ActorFeedbackEventArgs> handler = null;
            IActor actor = null;


            // A reply with a bad checksum is logged and dropped; the head stays pending, so the
            // timeout handling deals with it.
            if (!reply.HasValidChecksum())
            {
                Logger.Warn($"Invalid checksum in {reply}");
                return;
            }

            lock (_lock)
            {
                // do we have a pending command, and is the reply matching?
                if (!_queue.Any()) // empty queue
                {
                    // A reply that does not match the head is dropped and the head stays pending,
                    // so the timeout handling deals with it later.
                    Logger.Warn($"Unexpected reply {reply}, queue is empty!");
                }
                else if (!reply.Matches(_queue.Peek().Command))
                {
                    Logger.Warn($"Unexpected reply {reply}, head mismatch!");
                }
                else
                {
                    // it was the expected reply, so notify the initiator of the command
                    if (_queue.Peek().Initiator != null)
                    {
                        // Handler and actor are copied while the lock is held, because the head is
                        // dequeued before the callback runs.
                        handler = _queue.Peek().FeedbackHandler;
                        actor = _queue.Peek().Initiator;
                    }

                    // do the queue/device management: remove the current request, send the next one
                    _queue.Dequeue();
                    // The next command is sent only after the current one is removed, which keeps
                    // exactly one command in flight.
                    if (_queue.Any())
                    {
                        SendCommand();
                    }
                }
            }

            // we call the level above outside the lock to avoid deadlocks...
            if (handler != null)
            {
                // A feedback handler may enqueue new commands and so take _lock again; calling it
                // outside the lock avoids a deadlock with the timer thread.
                OnActorFeedback(new ActorFeedbackEventArgs(actor, reply, handler));
            }
        }

        /// <summary>
        /// Takes the head of the queue and sends it via TCP-Stream-Socket
        /// </summary>
        private void SendCommand()
        {
            // record a timestamp to detect send timeouts later
            _queue.Peek().Timestamp = DateTime.Now;
            var tmcl = _queue.Peek().Command;
            // Send runs while the caller holds _lock, so a slow send also holds up Enqueue and the
            // timer.
            _socket.Send(tmcl.Packed);
        }

        /// <summary>
        /// Queue to hold pending commands
        /// </summary>
        private readonly Queue<CommandEventArgs> _queue = new Queue<CommandEventArgs>();

        /// <summary>
        /// Lock for thread-safe queue access
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// timer for command timeouts
        /// </summary>
        private readonly Timer _timer = new Timer {AutoReset = true, Interval = 1500};

    }
}
