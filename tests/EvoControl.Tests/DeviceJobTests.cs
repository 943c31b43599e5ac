using System.Net;
using System.Net.Sockets;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;
using Olfactometer.TouchInterface;
using Stubs;

namespace EvoControl.Tests;

/// <summary>
/// The library's jobs through Olfactometer.Base.Device on the device stand-in (stubs/DeviceStandIn).
/// </summary>
[Collection("Device")]
public sealed class DeviceJobTests : IDisposable
{
    private const string Serial = "EVO-T01";

    // seats 0 and 1 belong to this device, seat 2 to another one
    private readonly DeviceStandIn _standIn = new DeviceStandIn(Serial, Serial, "EVO-T99").Start();
    /// <summary>
    /// Every Device a test connects, so Dispose can disconnect them even after a failed assertion.
    /// </summary>
    private readonly List<Device> _devices = [];

    public void Dispose()
    {
        _devices.ForEach(d => d.Disconnect());
        _standIn.Dispose();
    }

    /// <summary>
    /// Each call returns a new record, so a test may alter its own copy. A Resolution of 12800 over
    /// 8 steps makes one dilution step 1600 micro-steps. With 6 panel steps, panel step 4 is 4 *
    /// 12800 / 6 = 8533 micro-steps. The Fan also drives wire 5 through OtherWired, and the Bank 5
    /// entry ends up as an input rather than an output.
    /// </summary>
    private static DeviceRecord Record() => new()
    {
        Address = "127.0.0.1",
        Serial = Serial,
        Type = DeviceRecord.EvolutionTypeString,
        PanelCount = 6,
        Dilution1 = new() { Name = "Dilution1", Wired = 0, Resolution = 12800, Steps = 8 },
        Dilution2 = new() { Name = "Dilution2", Wired = 1, Resolution = 12800, Steps = 8 },
        PanelStepper = new() { Name = "Panel", Wired = 2, Resolution = 12800, Steps = 6 },
        Outputs =
        [
            new Output { Name = "Valve", Wired = 0 },
            new Output { Name = "Fan", Wired = 1, OtherWired = [5] },
            new Output { Name = "PWM", Wired = 3 },
            new Output { Name = "Pressure", Wired = 0, Bank = 5 },
        ],
        Dilutions = [new DilutionSetting { ID = 0 }, new DilutionSetting { ID = 1, M1 = 1, M2 = 2 }, new DilutionSetting { ID = 2, M1 = 3, M2 = 5 }],
        PWMBlank = 40,
    };

    private async Task<Device> Connect(bool skipSerial = false, DeviceRecord? record = null)
    {
        var device = new Device();
        // skipSerial passes straight to ConfigureEvo; the seat test shows that it also admits the
        // seat with another serial.
        await device.ConfigureEvo(record ?? Record(), bindTarget: IPAddress.Loopback, skipSerial: skipSerial);
        _devices.Add(device);
        return device;
    }

    private static Task Until(Func<bool> condition) => MethodRig.Until(condition, 3000);

    /// <summary>runs a move and returns the statuses the motor reports up to its Success or Failed</summary>
    private static async Task<List<MotorStatus>> Move(IStepperMotor motor, Action move)
    {
        var seen = new List<MotorStatus>();
        var done = new TaskCompletionSource();
        // Any status other than Pending ends the wait, so the list holds the Pending reports and
        // the final Success or Failed.
        EventHandler<MotorStatusEventArgs> onStatus = (_, e) =>
        {
            // Locked because the status handler may run on another thread.
            lock (seen) seen.Add(e.Status);
            if (e.Status != MotorStatus.Pending) done.TrySetResult();
        };
        // Subscribed before the move starts, so its first status is not missed.
        motor.MotorStatusChanged += onStatus;
        move();
        // Throws a TimeoutException if the move reports no end within 5 seconds.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        motor.MotorStatusChanged -= onStatus;
        return seen;
    }

    [Fact]
    public async Task ConfigureEvo_connects_and_builds_the_actors_and_Disconnect_closes()
    {
        var device = await Connect();
        // ConfigureEvo opened exactly one connection to the board.
        await Until(() => _standIn.BoardClients == 1);

        Assert.Equal((MotorType.Dilution1, MotorType.Dilution2, MotorType.Panel),
            (device.Dilution1.Type, device.Dilution2.Type, device.PanelStepper.Type));
        // Pressure, on bank 5, is not among the outputs but is the single input.
        Assert.Equal(["Valve", "Fan", "PWM"], device.Outputs.Outputs.Select(o => o.Name));
        Assert.Equal("Pressure", Assert.Single(device.Outputs.Inputs).Name);
        Assert.Equal(Serial, device.MetaData.Serial);
        Assert.NotNull(device.DilutionSystem);
        // Seat 5 is the last of the record's six panels.
        Assert.NotNull(device.PanelSelect.GetMappingForSeat(5));

        device.Disconnect();
        await Until(() => _standIn.BoardClients == 0);

        // a variant it does not know stops the set-up, and the board connection it opened is closed
        var unknown = Record();
        unknown.Type = "Other";
        await Assert.ThrowsAsync<ArgumentException>(() => new Device().ConfigureEvo(unknown, bindTarget: IPAddress.Loopback));
        await Until(() => _standIn.BoardClients == 0);
    }

    [Fact]
    public async Task Motors_move_to_a_step_the_shortest_way_and_SyncToHardware_reads_the_board()
    {
        var device = await Connect();
        // Each tuple holds the motor, its board wire, the target step and the expected micro-step
        // position: 3 * 1600 = 4800 and 5 * 1600 = 8000, negated for the dilution wheels, and 4 *
        // 12800 / 6 = 8533 for the panel.
        foreach (var (motor, wire, step, micro) in new[]
                 {
                     (device.Dilution1, 0, 3, -4800), // dilution wheels turn the other way (InvertFlow)
                     (device.Dilution2, 1, 5, -8000),
                     (device.PanelStepper, 2, 4, 8533),
                 })
        {
            Assert.Equal([MotorStatus.Pending, MotorStatus.Success], await Move(motor, () => motor.MoveTo(step)));
            // The board and the library must agree on the final position.
            Assert.Equal(micro, _standIn.Position(wire));
            Assert.Equal(micro, motor.PositionMicroSteps);
        }

        // from segment 3 to 7 the short way round is four segments back: -4800 + 4 * 1600
        var d1 = device.Dilution1;
        Assert.Equal([MotorStatus.Pending, MotorStatus.Success], await Move(d1, () => d1.MoveToRelative(7)));
        Assert.Equal(1600, _standIn.Position(0));

        device.Disconnect();
        var again = await Connect();
        // The new Device reads the wheel's position from the board; 1600 micro-steps is exactly
        // one step of 1600.
        again.Dilution1.SyncToHardware();
        await Until(() => again.Dilution1.PositionMicroSteps == 1600);
        Assert.Equal(1, again.Dilution1.PositionSteps);
    }

    [Fact]
    public async Task PanelSelect_moves_to_seats_and_CurrentPanel_follows()
    {
        var device = await Connect();
        var changes = new List<PanelMotorMapping>();
        device.PanelSelect.PanelIndexChanged += (_, e) => { lock (changes) changes.Add(e.NewPanelIndex); };

        async Task Expect(Func<PanelMotorMapping> move, int motorPosition)
        {
            // The count is taken before moving, so the wait only ends on the change this move
            // causes.
            var count = changes.Count;
            var chosen = move();
            await Until(() => changes.Count > count);
            Assert.Equal(chosen, changes[^1]);
            Assert.Equal(chosen, device.CurrentPanel);
            Assert.Equal(motorPosition, chosen.MotorPosition);
            // Integer division, so motor position 4 gives 4 * 12800 / 6 = 8533 on wire 2.
            Assert.Equal(motorPosition * 12800 / 6, _standIn.Position(2));
        }

        // MoveTo(2) returns the chosen mapping, which for seat 2 has motor position 1.
        await Expect(() => device.PanelSelect.MoveTo(2)!, 1);
        await Expect(() => device.PanelSelect.MoveReferenceTo(0), 3);
        await Expect(() => device.PanelSelect.MoveBy(MovementDirection.Clockwise), 4);
        // After the clockwise step, the panel at motor position 4 has the sample at seat 3 and the
        // reference at seat 2.
        Assert.Equal((3, 2), (device.CurrentPanel.SampleAtSeat, device.CurrentPanel.ReferenceAtSeat));
    }

    [Fact]
    public async Task Outputs_set_toggle_and_PWM_reach_the_board()
    {
        var device = await Connect();

        device.Outputs.SetOutput(0, true);
        // ToggleOutput returns the new state; output 1 was off, so it returns true.
        Assert.True(device.Outputs.ToggleOutput(1));
        ((EvoOutputAggregate)device.Outputs).SetPWM(3, 77);
        await Until(() => _standIn.Pwm(3) == 77);
        // Wire 5 follows wire 1 because the Fan lists it in OtherWired.
        Assert.Equal((1, 1, 1), (_standIn.Output(0), _standIn.Output(1), _standIn.Output(5)));

        // The second toggle switches the Fan off, wire 5 with it, and leaves the valve on wire 0
        // on.
        Assert.False(device.Outputs.ToggleOutput(1));
        await Until(() => _standIn.Output(1) == 0 && _standIn.Output(5) == 0);
        Assert.Equal(1, _standIn.Output(0));
    }

    [Fact]
    public async Task GetAnalogOutput_reads_the_pressure_value()
    {
        var record = Record();
        // A second input, on bank 5 wire 1, so that input index 1 exists for the read after the
        // corrupted one.
        record.Outputs.Add(new Output { Name = "Flow", Wired = 1, Bank = 5 });
        var device = await Connect(record: record);
        _standIn.Pressure = 7218;

        device.Outputs.GetAnalogOutput(0);

        await Until(() => device.Outputs.Inputs[0].Value == 7218);

        // a reply whose checksum fails is dropped, and the read after it still reaches its own input
        _standIn.Pressure = 100;
        _standIn.CorruptReplies = true;
        device.Outputs.GetAnalogOutput(0);
        await Task.Delay(300);
        _standIn.CorruptReplies = false;
        device.Outputs.GetAnalogOutput(1);
        await MethodRig.Until(() => device.Outputs.Inputs[1].Value == 100, 6000);
        // Input 0 keeps its earlier value, because the corrupted reply meant for it was dropped.
        Assert.Equal(7218, device.Outputs.Inputs[0].Value);
    }

    [Fact]
    public async Task DilutionSystem_sets_a_step_and_the_blank()
    {
        var device = await Connect();
        var dilutions = device.DilutionSystem;
        // Calibrations for IDs 1 and 2. The wheel steps come from the record's M1 and M2, and the
        // PWM comes from PWMOneMask.
        dilutions.FromRealData(new Dictionary<int, SingleCalibration>
        {
            [1] = new() { Id = 1, Value1 = 4096, Value2 = 2048, PWMOneMask = 120 },
            [2] = new() { Id = 2, Value1 = 512, Value2 = 256, PWMOneMask = 90 },
        });

        async Task Expect(int m1, int m2, int pwm)
        {
            await Until(() => device.Dilution1.PositionMicroSteps == m1 && device.Dilution2.PositionMicroSteps == m2);
            Assert.Equal((m1, m2, pwm), (_standIn.Position(0), _standIn.Position(1), _standIn.Pwm(3)));
        }

        dilutions.SetDilution(2);
        // In the record, dilution 2 has M1 = 3 and M2 = 5, which gives -3 * 1600 and -5 * 1600 on
        // the inverted wheels, with PWM 90 from its calibration.
        await Expect(-3 * 1600, -5 * 1600, 90);

        dilutions.SetToBlank();
        // The blank turns both wheels to zero and sets the record's PWMBlank of 40.
        await Expect(0, 0, 40);

        // a step whose first stage is delayed, followed at once by the blank: the delayed move is dropped
        dilutions.StageDelay = 300;
        dilutions.Dilutions[2].DelayFirstStage = true;
        dilutions.SetDilution(2);
        dilutions.SetToBlank();
        await Until(() => _standIn.Position(1) == -5 * 1600); // wheel 2 turns to the step and back, past the delay
        await Expect(0, 0, 40);
    }

    [Fact]
    public async Task A_shortest_way_move_queued_behind_another_ends_on_its_step()
    {
        var device = await Connect();
        var d1 = device.Dilution1;

        // the second move is reckoned from where the first one ends, not from where the wheel stands
        d1.MoveTo(3);
        // The wheel must end at step 5, which is -5 * 1600 micro-steps.
        d1.MoveToRelative(5);

        await Until(() => _standIn.Position(0) == -5 * 1600 && d1.PositionMicroSteps == -5 * 1600);
    }

    [Theory]
    [InlineData(false, new[] { 0, 1 })]
    [InlineData(true, new[] { 0, 1, 2 })]
    public async Task Seats_are_discovered_get_properties_and_report_buttons(bool skipSerial, int[] seats)
    {
        // With skipSerial, seat 2, which has the other serial, is accepted as well, as the
        // InlineData expects.
        var device = await Connect(skipSerial);
        var pressed = new TaskCompletionSource<SeatButtonPressedEventArgs>();
        // a handler that fails on one press does not keep the next one from the others
        device.SeatAggregate.SeatButtonPressed += (_, e) =>
        {
            // Code 0x08 makes the handler throw, so the test can show that the next press still
            // arrives.
            if (e.ButtonCode == 0x08) throw new InvalidOperationException("handler fault");
            pressed.TrySetResult(e);
        };

        // overlapping searches: each seat answers every one of them, and is connected once
        device.SeatAggregate.DiscoverSeats(Serial);
        device.SeatAggregate.DiscoverSeats(Serial);
        device.SeatAggregate.DiscoverSeats(Serial);
        await Until(() => device.SeatAggregate.Seats.Count == seats.Length);
        // Gives late answers to the three searches time to arrive, so a duplicate connection would
        // show in the checks below.
        await Task.Delay(200);
        Assert.Equal(seats, device.SeatAggregate.Seats.Select(s => s.Seat).Order());
        Assert.All(device.SeatAggregate.Seats, s => Assert.Equal(DeviceStandIn.SeatAddress(s.Seat), s.Host));

        // A property change reaches every connected seat as "root.state=start".
        device.SeatAggregate.ChangePanelProperty("root", "state", "start");
        foreach (var seat in seats)
            await Until(() => _standIn.Received(seat).Contains("root.state=start"));

        _standIn.Press(1, 0x08);
        _standIn.Press(1, 0x09);
        var e = await pressed.Task.WaitAsync(TimeSpan.FromSeconds(3));
        // The press after the failing one arrives with its seat and code intact.
        Assert.Equal((1, 0x09), (e.Seat, e.ButtonCode));
    }

    [Fact]
    public async Task VirtualSeatService_turns_a_two_byte_datagram_into_a_button_press()
    {
        var device = await Connect();
        var pressed = new TaskCompletionSource<SeatButtonPressedEventArgs>();
        device.SeatAggregate.SeatButtonPressed += (_, e) => pressed.TrySetResult(e);
        // Built directly on this Device rather than through dependency injection.
        var service = new EvoControl.Services.VirtualSeatService(device);
        service.Activate();
        try
        {
            await Until(() => service.IsRunning);
            using var udp = new UdpClient();
            await udp.SendAsync(new byte[] { 4, 6, 1 }, new IPEndPoint(IPAddress.Loopback, 54321)); // not 2 bytes: ignored
            // Two bytes: seat 3, button code 5.
            await udp.SendAsync(new byte[] { 3, 5 }, new IPEndPoint(IPAddress.Loopback, 54321));

            var e = await pressed.Task.WaitAsync(TimeSpan.FromSeconds(3));
            Assert.Equal((3, 5), (e.Seat, e.ButtonCode));
        }
        finally
        {
            // Deactivated in finally, so port 54321 is freed even when the test fails.
            service.Deactivate();
        }
    }

    [Fact]
    public async Task A_move_that_stops_approaching_its_target_fails()
    {
        var device = await Connect();
        _standIn.Stall(0);

        // The move reports Pending and then ends with Failed instead of Success.
        Assert.Equal([MotorStatus.Pending, MotorStatus.Failed], await Move(device.Dilution1, () => device.Dilution1.MoveTo(2)));
    }

    [Fact]
    public async Task A_command_left_without_a_reply_raises_a_fatal_device_state()
    {
        var device = await Connect();
        var state = new TaskCompletionSource<DeviceStateEventArgs>();
        device.DeviceState += (_, e) => state.TrySetResult(e);
        _standIn.WithholdReplies = true;

        device.Outputs.SetOutput(0, true);

        // The fatal state must arrive within 6 seconds of the unanswered command.
        var e = await state.Task.WaitAsync(TimeSpan.FromSeconds(6));
        Assert.Equal(DeviceStateSeverity.Fatal, e.Severity);
    }
}
