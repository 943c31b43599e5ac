using Olfactometer.Base;
using Olfactometer.Evo;

namespace EvoControl.ViewModels.HardwareTest;

/// <summary>
/// The hardware test (service) page: it owns the tool view models it shows and stops or
/// disposes them when the page is left.
/// </summary>
public sealed class HardwareTestViewModel : ViewModelBase, IPageViewModel, IDisposable
{
    public HardwareTestViewModel(Device device, PressureGaugeViewModel pressureGauge,
        PowerOutputsViewModel powerOutputs, CalibrationToolViewModel calibrationTool)
    {
        Header = Properties.Resources.HardwareTestHeader;
        PressureGauge = pressureGauge;
        PowerOutputs = powerOutputs;
        CalibrationTool = calibrationTool;
        PanelPortService = new PanelPortServiceViewModel((EvoSeatAggregate)device.SeatAggregate);
        PressureGauge.TryStart();
    }

    public PressureGaugeViewModel PressureGauge { get; }

    public PowerOutputsViewModel PowerOutputs { get; }

    public CalibrationToolViewModel CalibrationTool { get; }

    public PanelPortServiceViewModel PanelPortService { get; }

    public void Dispose()
    {
        PressureGauge.Stop();
    }
}
