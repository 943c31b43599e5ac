/*
 * Brings the device to a starting state. It discovers the seats, switches every output off, and
 * syncs both dilution drives and the panel stepper to the hardware, then moves them to zero. It
 * then resets the seat panels to their start screen and sets the device status to true. Progress
 * is reported at 0, 30, 80 and 100 percent.
 */
using Olfactometer.Data;
using Olfactometer.Motors;
using Olfactometer.TouchInterface;


namespace EvoControl.Measurement.Scripting;

public class InitEvoScript : DeviceScript
{
    public bool IgnoreSerial { get; init; }

    protected override bool TaskMethod()
    {
        OnProgress(0);

        // When IgnoreSerial is set, a fixed string replaces the device serial in seat discovery.
        Olfactometer.SeatAggregate.DiscoverSeats(IgnoreSerial ? "Alder" : Olfactometer.MetaData.Serial, false);

        foreach (var t in Olfactometer.Outputs.Outputs)
            Olfactometer.Outputs.SetOutput(t.Wired, false);


        OnProgress(30);
        Olfactometer.Dilution1.SyncToHardware();
        Olfactometer.Dilution2.SyncToHardware();
        Olfactometer.PanelStepper.SyncToHardware();

        Pause(350);

        OnProgress(80);
        Olfactometer.Dilution1.MoveTo(0);
        Olfactometer.Dilution2.MoveTo(0);
        Olfactometer.PanelStepper.MoveTo(0);

        Pause(350);

        Olfactometer.SeatAggregate.ChangePanelProperty("root", "deviceSize", Olfactometer.PanelCount.ToString());
        Olfactometer.SeatAggregate.ChangePanelProperty("panelistName", "text", "-");
        Olfactometer.SeatAggregate.ChangePanelProperty("root", "state", "start");
        Olfactometer.SeatAggregate.ChangePanelProperty("header", "text", " ");
        OnProgress(100);
        Olfactometer.Status = true;

        return true;
    }
}
