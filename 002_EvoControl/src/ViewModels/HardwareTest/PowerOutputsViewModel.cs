/*
 * Exposes the device's power outputs for a hardware test view and toggles one when the view
 * invokes the command with that output; an advanced-mode flag is read once from configuration.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Olfactometer.Base;
using Olfactometer.PowerOutputs;
using System.Collections.Generic;

namespace EvoControl.ViewModels.HardwareTest
{
    public partial class PowerOutputsViewModel : ObservableObject
    {
        [ObservableProperty]
        private List<Output> outputs;

        [ObservableProperty]
        private bool inAdvancedMode;

        private readonly Device _device;

        public PowerOutputsViewModel(Device device, IConfiguration configuration)
        {
            _device = device;
            // Binds to the device's own list object rather than a copy made here.
            Outputs = device.Outputs.Outputs;
            // A missing "Advanced" key leaves advanced mode off.
            InAdvancedMode = configuration.GetValue("Advanced", false);
        }

        [RelayCommand]
        private void ToggleOutput(Output output)
        {
            _device.Outputs.ToggleOutput(output.Wired);
        }
    }
}
