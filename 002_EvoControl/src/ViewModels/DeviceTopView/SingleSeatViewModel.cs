/*
 * Holds the display state of one seat: its zero-based number, panelist name, display flags and
 * rotation transforms, plus the breath canvas it owns. Changes to SeatNumber are forwarded to the
 * canvas, and Dispose disposes the canvas.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace EvoControl.ViewModels.DeviceTopView;

public sealed partial class SingleSeatViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeatNumberHumanFriendly))]
    private int _seatNumber;

    [ObservableProperty]
    private string? _panelistName;

    [ObservableProperty]
    private bool _showNoseMasks;

    [ObservableProperty]
    private bool _showPanelNames;

    [ObservableProperty]
    private RotateTransform? _seatRotateTransform;

    [ObservableProperty]
    private RotateTransform? _textRotateTransform;

    public BreathCanvasViewModel BreathCanvasView { get; }

    /// <summary>
    /// One-based for display, e.g. seat 0 is shown as 1.
    /// </summary>
    public int SeatNumberHumanFriendly => SeatNumber + 1;

    public SingleSeatViewModel(BreathCanvasViewModel breathCanvasView)
    {
        BreathCanvasView = breathCanvasView;
    }

    partial void OnSeatNumberChanged(int value) => BreathCanvasView.SeatNumber = value;

    public void Dispose()
    {
        BreathCanvasView.Dispose();
    }
}
