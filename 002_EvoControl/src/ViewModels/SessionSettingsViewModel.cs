using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Measurement.Standards;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.UserInterface;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Base;

namespace EvoControl.ViewModels;

/// <summary>
/// Page that sets up the session: the method (Session.SelectedMethod), its presentation time and options.
/// The options are the settings the view binds to directly; they are saved on leaving forward.
/// </summary>
public partial class SessionSettingsViewModel : ViewModelBase, IPageViewModel
{
    private readonly IServiceProvider _serviceProvider;
    private readonly Device _device;

    public SessionViewModel Session { get; }

    public SessionSettingsViewModel(SessionViewModel session, Device device, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _device = device;
        Session = session;
        Header = Resources.SessionSetupHeader;
        UpdateMethods();
        SelectedMethod = Methods.FirstOrDefault(m => m.Equals(session.SelectedMethod));
    }

    /// <summary>
    /// The methods the connected device supports, each configured for its variant.
    /// </summary>
    [ObservableProperty]
    private List<MethodConfigBase> _methods = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NavigateToSampleSelectionCommand))]
    private MethodConfigBase? _selectedMethod;

    /// <summary>
    /// Milliseconds; written to the method (and so to its setting) and to the session.
    /// </summary>
    [ObservableProperty]
    private int _presentationTime;

    partial void OnSelectedMethodChanged(MethodConfigBase? value)
    {
        Session.SelectedMethod = value;
        if (value != null) PresentationTime = value.PresentationTime;
        SwitchDilutionSet(value);
    }

    /// <summary>
    /// The dilution set the method is calibrated for: its mask count's set, or its own named set where the device has it.
    /// </summary>
    private void SwitchDilutionSet(MethodConfigBase? method)
    {
        if (method != null && _device.DilutionSystem is { } dilutions)
            dilutions.SwitchSet(method.OverrideCupCount ?? method.CupCount,
                method.SpecialCalibrationName != null && dilutions.HasSetForMethod(method.SpecialCalibrationName) ? method.SpecialCalibrationName : null);
    }

    partial void OnPresentationTimeChanged(int value)
    {
        if (SelectedMethod != null) SelectedMethod.PresentationTime = value;
        Session.PresentationTime = value;
    }

    /// <summary>
    /// Called again when an option that changes a method's cup count (dfc_single_mask) changes.
    /// </summary>
    [RelayCommand]
    private void UpdateMethods()
    {
        foreach (var method in MeasurementStandard.AvailableMethods)
            method.ReconfigureForDevice(_device.MetaData.Variant);
        Methods = MeasurementStandard.AvailableMethods.Where(m => m.HasDeviceSupport(_device.MetaData)).ToList();
        if (SelectedMethod != null && !Methods.Contains(SelectedMethod)) SelectedMethod = null;
        SwitchDilutionSet(SelectedMethod); // its cup count may have changed
    }

    public bool CanNavigateToSampleSelection => SelectedMethod != null;

    [RelayCommand(CanExecute = nameof(CanNavigateToSampleSelection))]
    private void NavigateToSampleSelection()
    {
        if (SelectedMethod!.PreSessionChecks() is { } problem)
        {
            ShowProblem(problem);
            return;
        }

        Settings.Default.Save();
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<SampleSelectionViewModel>();
    }

    [RelayCommand]
    private void NavigateBackToMainMenu()
    {
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<MainMenuViewModel>();
    }

    private void ShowProblem(string problem) =>
        MessageBox.Show(_serviceProvider.GetRequiredService<UserInterfaceHost>(), problem, Resources.AttentionNoun, MessageBoxButton.OK, MessageBoxImage.Warning);
}
