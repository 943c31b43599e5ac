using CommunityToolkit.Mvvm.ComponentModel;

namespace EvoControl.ViewModels;

/// <summary>
/// The filter of the sample selection; one instance for the whole program, so it outlives the page.
/// </summary>
public partial class SampleFilterSettings : ObservableObject
{
}
