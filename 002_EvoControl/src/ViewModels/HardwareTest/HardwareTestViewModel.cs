using CommunityToolkit.Mvvm.Input;
using EvoControl.Dialogs;
using EvoControl.Services;
using EvoControl.UserInterface;
using Olfactometer.Base;
using Olfactometer.Evo;
using Olfactometer.Motors;

namespace EvoControl.ViewModels.HardwareTest;

/// <summary>
/// The hardware test (service) page: it owns the tool view models it shows and stops or
/// disposes them when the page is left.
/// </summary>
public sealed partial class HardwareTestViewModel : ViewModelBase, IPageViewModel, IDisposable
{
    private readonly UserInterfaceHost _mainWindow;
    private readonly NavigationService _navigationService;

    public HardwareTestViewModel(Device device, UserInterfaceHost mainWindow, NavigationService navigationService, MotorDiagnosisViewModel motorDiagnosis,
        PressureGaugeViewModel pressureGauge, PowerOutputsViewModel powerOutputs, CalibrationToolViewModel calibrationTool)
    {
        Header = Properties.Resources.HardwareTestHeader;
        _mainWindow = mainWindow;
        _navigationService = navigationService;
        MotorDiagnosis = motorDiagnosis;
        MotorDials = [new(device, MotorType.Panel), new(device, MotorType.Dilution1), new(device, MotorType.Dilution2)];
        PressureGauge = pressureGauge;
        PowerOutputs = powerOutputs;
        CalibrationTool = calibrationTool;
        PanelPortService = new PanelPortServiceViewModel((EvoSeatAggregate)device.SeatAggregate);
        PressureGauge.TryStart();
    }

    public MotorDiagnosisViewModel MotorDiagnosis { get; }

    /// <summary>
    /// The dials of the panel motor and the two dilution motors, in their Column order.
    /// </summary>
    public List<MotorStatusViewModel> MotorDials { get; }

    public PressureGaugeViewModel PressureGauge { get; }

    public PowerOutputsViewModel PowerOutputs { get; }

    public CalibrationToolViewModel CalibrationTool { get; }

    public PanelPortServiceViewModel PanelPortService { get; }

    [RelayCommand]
    private void ShowCalibrationTool()
    {
        new CalibrationToolWindow(_mainWindow, CalibrationTool).ShowDialog();
    }

    [RelayCommand]
    private void ShowDeviceConfigTool()
    {
        new DeviceConfigToolDialog { Owner = _mainWindow }.ShowDialog();
    }

    [RelayCommand]
    private void NavigateBackToMainMenu()
    {
        _navigationService.Navigate<MainMenuViewModel>();
    }

    public void Dispose()
    {
        // A load test or calibration run left going would keep moving the motors.
        MotorDiagnosis.StartLoadTestCancelCommand.Execute(null);
        CalibrationTool.StartCalibrationCancelCommand.Execute(null);
        MotorDiagnosis.Dispose();
        MotorDials.ForEach(dial => dial.Dispose());
        PressureGauge.Stop();
    }
}
