using CommunityToolkit.Mvvm.ComponentModel;

namespace EvoControl.ViewModels.DeviceTopView;

/// <summary>
/// The breathing canvas of one seat in the top view.
/// </summary>
public sealed partial class BreathCanvasViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    private int _seatNumber;

    [ObservableProperty]
    private bool _enableCanvasClick;

    public void Dispose()
    {
    }
}
