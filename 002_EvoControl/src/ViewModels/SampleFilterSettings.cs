using CommunityToolkit.Mvvm.ComponentModel;

namespace EvoControl.ViewModels;

/// <summary>
/// The filter of the sample selection; one instance for the whole program, so it outlives the page.
/// </summary>
public partial class SampleFilterSettings : ObservableObject
{
    /// <summary>
    /// Part of the sample name to look for; empty shows all samples.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;
}
