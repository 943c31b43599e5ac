// STAND-IN for the olfactometer hardware, which these machines lack. It plays on loopback only:
// - the TMCL motor/IO board on TCP 127.0.0.1:50022: 9-byte frames, one reply to each command, in
//   order. Motors step toward their target at each position poll; the encoder, digital outputs
//   (bank 2), PWM (bank 3) and an analog pressure value (bank 5) are kept here.
// - the seat touch panels: seat n answers the discovery datagram on UDP 50020 with [n][serial]
//   from 127.0.0.(n+2), takes the control connection on TCP 127.0.0.(n+2):50021, notes the
//   property frames it gets and sends a button byte when told to.
// Written from the library's callers (001_Olfactometer/src/Evo, TouchInterface), not from any
// published source.

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class DeviceStandIn(params string[] seatSerials) : IDisposable
{
    public const int BoardPort = 50022, DiscoverPort = 50020, PanelPort = 50021;

    /// <summary>microsteps a motor travels between two position polls</summary>
    public const int Stride = 3200;

    private sealed class Motor
    {
        public int Position, Target;
        public bool Stalled;
    }

    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Action> _closers = [];
    private readonly Dictionary<int, Motor> _motors = [];
    private readonly Dictionary<int, int> _outputs = [], _pwm = [];
    private readonly Dictionary<int, List<TcpClient>> _panels = [];
    private readonly Dictionary<int, List<string>> _received = [];
    private int _boardClients;

    /// <summary>what the stand-in sees, line by line (the console prints it)</summary>
    public event Action<string>? Note;

    /// <summary>the raw analog reading the board returns for any input on bank 5</summary>
    public int Pressure { get; set; }

    /// <summary>commands are still carried out, but none is answered</summary>
    public bool WithholdReplies { get; set; }

    /// <summary>replies leave with a bit of their value flipped, so their checksum fails</summary>
    public bool CorruptReplies { get; set; }

    public int BoardClients => _boardClients;

    public static IPAddress SeatAddress(int seat) => new([127, 0, 0, (byte)(seat + 2)]);

    public DeviceStandIn Start()
    {
        try
        {
            _ = Accept(Listen(IPAddress.Loopback, BoardPort), ServeBoard);
            for (var seat = 0; seat < seatSerials.Length; seat++)
            {
                var s = seat;
                _panels[s] = [];
                _received[s] = [];
                _ = Accept(Listen(SeatAddress(s), PanelPort), client => ServePanel(s, client));
            }

            var discovery = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoverPort));
            _closers.Add(discovery.Dispose);
            // its own thread, so the reply leaves within the host's 500 ms even while the pool is busy
            new Thread(() => ServeDiscovery(discovery)) { IsBackground = true }.Start();
        }
        catch
        {
            // a port already taken: what was bound is given back
            Dispose();
            throw;
        }

        return this;
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_lock)
        {
            _closers.ForEach(close => close());
        }
    }

    public int Position(int motor)
    {
        lock (_lock) return MotorAt(motor).Position;
    }

    /// <summary>the motor stops where it is and no longer approaches its target</summary>
    public void Stall(int motor)
    {
        lock (_lock) MotorAt(motor).Stalled = true;
    }

    public int? Output(int wire)
    {
        lock (_lock) return _outputs.TryGetValue(wire, out var v) ? v : null;
    }

    public int? Pwm(int wire)
    {
        lock (_lock) return _pwm.TryGetValue(wire, out var v) ? v : null;
    }

    /// <summary>the property frames a seat got, as "object.property=value"</summary>
    public List<string> Received(int seat)
    {
        lock (_lock) return [.._received[seat]];
    }

    /// <summary>sends one button byte on the seat's control connections</summary>
    public void Press(int seat, byte code)
    {
        TcpClient[] clients;
        lock (_lock) clients = [.._panels[seat]];
        if (clients.Length == 0) Note?.Invoke($"seat {seat} has no control connection");
        foreach (var client in clients) client.GetStream().Write([code]);
    }

    private TcpListener Listen(IPAddress address, int port)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        _closers.Add(listener.Stop);
        return listener;
    }

    private async Task Accept(TcpListener listener, Func<TcpClient, Task> serve)
    {
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(_stop.Token);
                lock (_lock) _closers.Add(client.Dispose);
                _ = serve(client);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    private Motor MotorAt(int motor)
    {
        if (!_motors.TryGetValue(motor, out var m)) _motors[motor] = m = new Motor();
        return m;
    }

    private async Task ServeBoard(TcpClient client)
    {
        Interlocked.Increment(ref _boardClients);
        Note?.Invoke("board: host connected");
        var frame = new byte[9];
        try
        {
            var stream = client.GetStream();
            while (true)
            {
                await stream.ReadExactlyAsync(frame, _stop.Token);
                var reply = Answer(frame);
                if (!WithholdReplies) await stream.WriteAsync(reply, _stop.Token);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            client.Dispose();
            Interlocked.Decrement(ref _boardClients);
            Note?.Invoke("board: host gone");
        }
    }

    /// <summary>carries out one command frame and builds its reply frame</summary>
    private byte[] Answer(byte[] command)
    {
        byte op = command[1], type = command[2], motorOrBank = command[3];
        var value = BinaryPrimitives.ReadInt32BigEndian(command.AsSpan(4));
        var result = 0;
        lock (_lock)
        {
            switch (op, type)
            {
                case (4, _): // MVP: 0 absolute, 1 relative to the actual position
                    var m = MotorAt(motorOrBank);
                    m.Target = type == 1 ? m.Position + value : value;
                    break;
                case (5, 0): // SAP target position
                    MotorAt(motorOrBank).Target = value;
                    break;
                case (5, 1): // SAP actual position
                    MotorAt(motorOrBank).Position = value;
                    break;
                case (6, 1): // GAP actual position: the motor has moved on since the last poll
                    m = MotorAt(motorOrBank);
                    if (!m.Stalled) m.Position += Math.Clamp(m.Target - m.Position, -Stride, Stride);
                    result = m.Position;
                    break;
                case (6, 216): // GAP encoder, which counts the other way round
                    result = -MotorAt(motorOrBank).Position;
                    break;
                case (14, _) when motorOrBank == 2:
                    _outputs[type] = value;
                    Note?.Invoke($"board: output {type} = {value}");
                    break;
                case (14, _) when motorOrBank == 3:
                    _pwm[type] = value;
                    Note?.Invoke($"board: PWM {type} = {value}");
                    break;
                case (15, _) when motorOrBank == 5:
                    result = Pressure;
                    break;
            }
        }

        var reply = new byte[9];
        reply[0] = 2;          // reply address (the host)
        reply[1] = command[0]; // module
        reply[2] = 100;        // status: ok
        reply[3] = op;
        BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(4), result);
        for (var i = 0; i < 8; i++) reply[8] += reply[i];
        if (CorruptReplies) reply[7] ^= 1;
        return reply;
    }

    private void ServeDiscovery(UdpClient udp)
    {
        try
        {
            while (true)
            {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var request = udp.Receive(ref remote);
                // only hosts on this machine get an answer
                if (!IPAddress.IsLoopback(remote.Address)) continue;
                Note?.Invoke($"discovery for \"{Encoding.ASCII.GetString(request)}\" from {remote}");
                for (var seat = 0; seat < seatSerials.Length; seat++)
                {
                    using var from = new UdpClient(new IPEndPoint(SeatAddress(seat), 0));
                    byte[] reply = [(byte)seat, ..Encoding.ASCII.GetBytes(seatSerials[seat])];
                    from.Send(reply, remote);
                }
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    /// <summary>reads frames 04 object 04 property 04 value 04 until the host closes</summary>
    private async Task ServePanel(int seat, TcpClient client)
    {
        lock (_lock) _panels[seat].Add(client);
        Note?.Invoke($"seat {seat}: host connected");
        var decoder = Encoding.UTF8.GetDecoder();
        var buffer = new byte[1024];
        var chars = new char[1024];
        var text = "";
        try
        {
            var stream = client.GetStream();
            int read;
            while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
            {
                text += new string(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
                string[] fields;
                while ((fields = text.Split('\u0004')).Length >= 5)
                {
                    var property = $"{fields[1]}.{fields[2]}={fields[3]}";
                    lock (_lock) _received[seat].Add(property);
                    Note?.Invoke($"seat {seat}: {property}");
                    text = string.Join('\u0004', fields.Skip(4));
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_lock) _panels[seat].Remove(client);
            client.Dispose();
            Note?.Invoke($"seat {seat}: host gone");
        }
    }
}
