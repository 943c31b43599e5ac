/*
 * Drives the hardware-test view models against a DeviceStandIn on loopback and reads the board's
 * outputs, PWM, motor positions and seat messages back from it. Connect configures a Device with
 * two dilution motors, a panel motor and three outputs, loads single-mask calibration for IDs 1
 * and 2, and can wait for all six seats. Each test then issues commands and polls _standIn with
 * Until until the expected hardware state appears. Dispose disconnects the device before disposing
 * _standIn.
 */
using System.ComponentModel;
using System.Net;
using EvoControl.Measurement.Scripting;
using EvoControl.ViewModels.HardwareTest;
using Microsoft.Extensions.Configuration;
using Olfactometer.Base;
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;
using Stubs;

namespace EvoControl.Tests;

/// <summary>
/// The hardware test page's tools on the device stand-in (those whose view models hold no WPF type:
/// the pressure gauge and the motor dials do).
/// </summary>
[Collection("Device")]
public sealed class HardwareTestTests : IDisposable
{
    private const string Serial = "EVO-T01";

    /// <summary>
    /// Created per test instance with the serial given six times, and six seats are later
    /// discovered from it. Start returns it already running, so it listens before Connect runs.
    /// </summary>
    private readonly DeviceStandIn _standIn = new DeviceStandIn(Serial, Serial, Serial, Serial, Serial, Serial).Start();
    private Device? _device;

    public void Dispose()
    {
        // _device is still null if a test failed before Connect. The device is disconnected before
        // _standIn, the end it talks to, is disposed.
        _device?.Disconnect();
        _standIn.Dispose();
    }

    private async Task<Device> Connect(bool discoverSeats = false)
    {
        _device = new Device();
        // The wiring fixes the indices the tests read back: the main valve is output 0, ExtraValve
        // output 1 and the PWM channel 3. The dilution motors are positions 0 and 1, and the panel
        // motor is position 2.
        await _device.ConfigureEvo(new DeviceRecord
        {
            Address = "127.0.0.1",
            Serial = Serial,
            Dilution1 = new() { Name = "Dilution1", Wired = 0, Resolution = 12800, Steps = 8 },
            Dilution2 = new() { Name = "Dilution2", Wired = 1, Resolution = 12800, Steps = 8 },
            PanelStepper = new() { Name = "Panel", Wired = 2, Resolution = 12800, Steps = 6 },
            Outputs =
            [
                new Output { Name = "MainValve", Wired = 0 },
                new Output { Name = "ExtraValve", Wired = 1 },
                new Output { Name = "PWM", Wired = 3 },
            ],
            Dilutions = [new DilutionSetting { ID = 0 }, new DilutionSetting { ID = 1, M1 = 1, M2 = 2 }, new DilutionSetting { ID = 2, M1 = 3, M2 = 5 }],
        }, bindTarget: IPAddress.Loopback);
        // Only single-mask values for IDs 1 and 2 are loaded, without per-method sets or PWM
        // masks.
        _device.DilutionSystem.FromRealData(new Dictionary<int, SingleCalibration>
        {
            [1] = new() { Id = 1, Value1 = 4096, Value2 = 2048 },
            [2] = new() { Id = 2, Value1 = 512, Value2 = 256 },
        });
        if (discoverSeats)
        {
            _device.SeatAggregate.DiscoverSeats(Serial);
            // Seat discovery completes asynchronously, so the seat count is polled. A fixed 200 ms
            // pause follows before any seat command is sent.
            await Until(() => _device.SeatAggregate.Seats.Count == 6);
            await Task.Delay(200);
        }
        return _device;
    }

    private static Task Until(Func<bool> condition) => MethodRig.Until(condition);

    private static CalibrationToolViewModel CalibrationTool(Device device)
    {
        // Every tool used here starts from ResetToDefaultCommand, so the tests share one known
        // starting state.
        var tool = new CalibrationToolViewModel(device) { Device = device };
        tool.ResetToDefaultCommand.Execute(null);
        return tool;
    }

    [Fact]
    public async Task Power_outputs_toggle_an_output_on_the_board()
    {
        var outputs = new PowerOutputsViewModel(await Connect(), new ConfigurationBuilder().Build());
        var extraValve = outputs.Outputs.Single(o => o.Name == "ExtraValve");

        // The board follows each toggle asynchronously, so the test polls output 1 instead of
        // reading it at once.
        outputs.ToggleOutputCommand.Execute(extraValve);
        await Until(() => _standIn.Output(1) == 1);
        Assert.True(extraValve.State);

        outputs.ToggleOutputCommand.Execute(extraValve);
        await Until(() => _standIn.Output(1) == 0);
    }

    [Fact]
    public async Task Motor_load_test_moves_the_motors_and_shows_yes_no_at_the_presenting_seats_until_cancelled()
    {
        var device = await Connect(discoverSeats: true);
        using var diagnosis = new MotorDiagnosisViewModel(device);

        // The load test runs until it is cancelled, so its task is kept and awaited only after the
        // cancel command.
        var run = diagnosis.StartLoadTestCommand.ExecuteAsync(null);
        Assert.True(diagnosis.IsLoadTestRunning);
        // Exactly two of the six seats are told to show the yes/no prompt. Every seat gets the
        // 2500 ms presentation time.
        await Until(() => Enumerable.Range(0, 6).Count(seat => _standIn.Received(seat).Contains("root.state=yesno")) == 2);
        Assert.All(Enumerable.Range(0, 6), seat => Assert.Contains("root.presentationTime=2500", _standIn.Received(seat)));
        // The dial must reach the panel motor's StepModulo, and its micro step must equal position
        // 2 as _standIn reports it.
        await Until(() => diagnosis.PanelPosition == device.PanelStepper.StepModulo && diagnosis.PanelMicroStep == _standIn.Position(2));

        diagnosis.StartLoadTestCancelCommand.Execute(null);
        await run;
        Assert.False(diagnosis.IsLoadTestRunning);
    }

    [Fact]
    public async Task Calibration_tool_drives_to_the_selected_step_with_the_pulse_of_the_open_valves()
    {
        var device = await Connect();
        var tool = CalibrationTool(device);
        await Until(() => _standIn.Output(0) == 1); // reset opens the main valve
        tool.ExtraValveState = true;
        tool.CurrentItem = tool.StepList.Single(s => s.DilutionSetting.ID == 2);
        (tool.CurrentItem.PWMOneMask, tool.CurrentItem.PWMTwoMask) = (60, 90);

        tool.DriveToSelectedStepCommand.Execute(null);

        // With the extra valve open, the PWM channel gets PWMTwoMask (90), not PWMOneMask (60).
        // The motor targets are minus M1 and M2 times 1600, which equals Resolution 12800 over
        // Steps 8; for ID 2 that gives -4800 and -8000.
        await Until(() => _standIn.Pwm(3) == 90 && _standIn.Position(0) == -3 * 1600 && _standIn.Position(1) == -5 * 1600);
        Assert.Equal(1, _standIn.Output(1));
    }

    [Fact]
    public async Task Calibration_script_runs_one_loop_through_the_steps_showing_each_and_locking_the_tool_meanwhile()
    {
        var device = await Connect();
        var tool = CalibrationTool(device);
        tool.StepList.RemoveAt(0); // the blank
        (tool.Loops, tool.TimePerStep) = (1, 0);
        var messages = new List<string>();
        var notRunningChanges = 0;
        // The handler records every non-empty ScriptMessage in order and counts NotRunning
        // changes. It locks so that appends and the later read of the list do not overlap.
        tool.PropertyChanged += (_, e) =>
        {
            lock (messages)
            {
                if (e.PropertyName == nameof(tool.ScriptMessage) && tool.ScriptMessage != string.Empty) messages.Add(tool.ScriptMessage);
                if (e.PropertyName == nameof(tool.NotRunning)) notRunningChanges++;
            }
        };
        var resetLocked = false;
        // The |= latches: once reset is seen as not executable at any change, resetLocked stays
        // true, even after the run re-enables reset.
        tool.ResetToDefaultCommand.CanExecuteChanged += (_, _) => resetLocked |= !tool.ResetToDefaultCommand.CanExecute(null);

        await tool.StartCalibrationCommand.ExecuteAsync(null);

        // The script sends one message per step as loop/ID M1 M2 PWM. The blank was removed, so
        // only IDs 1 and 2 appear, once each for the single loop.
        Assert.Equal(["1/ID=1 M1=1 M2=2 PWM=0", "1/ID=2 M1=3 M2=5 PWM=0"], messages);
        Assert.Equal(1, tool.SelectedIndex); // the script highlights the step it drives
        // NotRunning changes once when the script starts and once when it ends.
        Assert.Equal(2, notRunningChanges);
        Assert.True(resetLocked);
        Assert.True(tool.ResetToDefaultCommand.CanExecute(null));
        await Until(() => _standIn.Position(0) == 0 && _standIn.Position(1) == 0); // back on the blank
    }

    [Fact]
    public async Task Panel_port_service_sends_the_input_mask_and_the_serial_to_every_seat()
    {
        var device = await Connect(discoverSeats: true);
        // The service takes the Evo-specific aggregate, so the interface is cast. Any other
        // aggregate type would make this cast throw.
        var service = new PanelPortServiceViewModel((EvoSeatAggregate)device.SeatAggregate) { Serial = "EVO-42" };

        service.SendInputMaskCommand.Execute("forcedChoice");
        service.SendSerialAllCommand.Execute(null);

        // Both commands are broadcast, so each of the six discovered seats must receive both the
        // state line and the serial line.
        foreach (var seat in Enumerable.Range(0, 6))
            await Until(() => _standIn.Received(seat).Contains("root.state=forcedChoice") && _standIn.Received(seat).Contains("root.deviceSerial=EVO-42"));
    }
}
