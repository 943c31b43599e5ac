/*
 * Holds the list of stored measurement results for one sample and reloads it from the store on
 * command, keeping the user's selected item as a bindable property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Measurement;
using EvoControl.Stores;
using Olfactometer.Data;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvoControl.ViewModels.DialogModels
{
    public partial class LoadExistingMeasurementsViewModel: ObservableObject
    {
        [ObservableProperty]
        private List<MeasurementResult> measurements;

        [ObservableProperty]
        private MeasurementResult selectedItem;

        private SampleModel _sample;

        /// <summary>
        /// Must be set in the object initializer; the reload command reads it.
        /// </summary>
        public required WinoseStore WinoseStore { get; init; }

        public LoadExistingMeasurementsViewModel(SampleModel sample)
        {
            _sample = sample;

            // Starts empty so bindings have a list before the first reload.
            Measurements = [];
        }

        [RelayCommand]
        private async Task ReloadMeasurements()
        {
            Measurements = await WinoseStore.LoadMeasurements(_sample);
        }
    }
}
