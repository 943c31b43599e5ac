/*
 * Builds the top-down seat layout for a device. The constructor picks which device outline to show
 * from the variant and panel count, gets one seat view model per panel from the service provider,
 * and then applies the saved rotation. UpdateChildRotations turns that rotation into a transform
 * for the whole view. Depending on the variant, it then either gives each seat its own transforms
 * and builds seat pairs, or reorders the seat list. RotateTopView steps the rotation by 90 degrees
 * and saves it, changes to the display flags are pushed to every seat, and the seat commands raise
 * AssignToSeat or ClearSeat only while EnablePanelAssignment is true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Properties;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.ViewModels.DeviceTopView;

public sealed partial class DeviceTopViewModel : ObservableObject, IDisposable
{
    private readonly Device _device;
    /// <summary>
    /// Top view rotation in degrees, read from settings and changed only by RotateTopView; its
    /// modulo keeps it at 0, 90, 180 or 270 as long as the stored value is one of these.
    /// </summary>
    private int _rotation;

    /// <summary>
    /// Setting this also raises change notification for Seats, so views bound to the seat list
    /// refresh each time the rotation is applied.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Seats))]
    private RotateTransform? _rotateTransform;

    [ObservableProperty]
    private List<SingleSeatViewModel> _seats = [];

    [ObservableProperty]
    private List<SeatPair> _seatPairs = [];

    [ObservableProperty]
    private bool _showNoseMasks;

    [ObservableProperty]
    private bool _enablePanelAssignment;

    [ObservableProperty]
    private bool _showPanelNames;

    [ObservableProperty]
    private bool _enableCanvasClick;

    /// <summary>
    /// Plain properties without change notification; the constructor makes at most one of them
    /// visible, because the variant groups and panel counts it tests do not overlap.
    /// </summary>
    public Visibility ShowEvo96Seat { get; set; } = Visibility.Hidden;
    public Visibility ShowEvoTravel4Seat { get; set; } = Visibility.Hidden;
    public Visibility ShowSpaceship { get; set; } = Visibility.Hidden;

    public event EventHandler<int>? AssignToSeat;
    public event EventHandler<int>? ClearSeat;

    public DeviceTopViewModel(Device device, IServiceProvider serviceProvider)
    {
        _device = device;
        if (device.MetaData.Variant is DeviceVariant.Evo or DeviceVariant.Dynapt)
        {
            if (device.MetaData.PanelCount == 4)
            {
                ShowEvoTravel4Seat = Visibility.Visible;
            }
            else if (device.MetaData.PanelCount == 6)
            {
                ShowEvo96Seat = Visibility.Visible;
            }
        }
        if (device.MetaData.Variant is DeviceVariant.Spaceship or DeviceVariant.Evolution)
        {
            ShowSpaceship = Visibility.Visible;
        }
        // Create seat view models
        Seats = Enumerable.Range(0, device.MetaData.PanelCount)
            .Select(index =>
            {
                SingleSeatViewModel seat = serviceProvider.GetRequiredService<SingleSeatViewModel>();
                seat.SeatNumber = index;
                // The current flags are copied here because the change handlers below only reach
                // seats that are already in Seats.
                seat.ShowNoseMasks = ShowNoseMasks;
                seat.PanelistName = string.Empty;
                seat.BreathCanvasView.EnableCanvasClick = EnableCanvasClick;
                seat.ShowPanelNames = ShowPanelNames;
                return seat;
            })
            .ToList();
        // The rotation is restored after Seats is filled, because UpdateChildRotations reads and
        // may reorder the seat list.
        _rotation = Settings.Default.topview_rotate;
        UpdateChildRotations();
    }

    private void UpdateChildRotations()
    {
        // The whole view is turned against the stored rotation, e.g. a rotation of 90 gives an
        // angle of -90.
        var rotate = new RotateTransform { Angle = -_rotation };
        if (_device.MetaData.Variant is DeviceVariant.Evolution or DeviceVariant.Spaceship)
        {
            foreach (SingleSeatViewModel seat in Seats)
            {
                // Even seats get the stored rotation and odd seats get 180 less. At rotation 0,
                // seat 0 gets 0 with text 0 and seat 1 gets -180 with text 180; at rotation 90
                // they get 90 and -90, both with text 0.
                double seatAngle = -rotate.Angle;
                if (seat.SeatNumber % 2 != 0)
                {
                    seatAngle -= 180;
                }
                seat.SeatRotateTransform = new RotateTransform { Angle = seatAngle };
                seat.TextRotateTransform = new RotateTransform { Angle = Math.Abs(seatAngle) == 180 ? 180 : 0 };
            }
            // Pairs consecutive seats in list order: 0 with 1, 2 with 3, and so on.
            List<SeatPair> seatPairs = Seats
                .Chunk(2)
                .Select(adjacentSeats => new SeatPair(adjacentSeats[0], adjacentSeats[1], false, false, false))
                .ToList();
            // The first pair is marked as the left end and the last pair as the right end, and
            // every pair except the last gets a splitter; a single pair is both ends, and more
            // than four pairs keep all flags false.
            switch (seatPairs.Count)
            {
                case 1:
                    seatPairs[0] = seatPairs[0] with { RightEnd = true, LeftEnd = true };
                    break;

                case 2:
                    seatPairs[0] = seatPairs[0] with { LeftEnd = true, Splitter = true };
                    seatPairs[1] = seatPairs[1] with { RightEnd = true };
                    break;

                case 3:
                    seatPairs[0] = seatPairs[0] with { LeftEnd = true, Splitter = true };
                    seatPairs[1] = seatPairs[1] with { Splitter = true };
                    seatPairs[2] = seatPairs[2] with { RightEnd = true };
                    break;

                case 4:
                    seatPairs[0] = seatPairs[0] with { LeftEnd = true, Splitter = true };
                    seatPairs[1] = seatPairs[1] with { Splitter = true };
                    seatPairs[2] = seatPairs[2] with { Splitter = true };
                    seatPairs[3] = seatPairs[3] with { RightEnd = true };
                    break;
            }
            SeatPairs = seatPairs;
        }
        else if (_device.MetaData.Variant is DeviceVariant.Dynapt or DeviceVariant.Evo
                 && _device.MetaData.PanelCount == 4)
        {
            // Four-panel Evo and Dynapt devices reorder the seats instead of rotating them: at 0
            // the order is 3,0,1,2, and each further 90 degrees shifts the start by one; any other
            // value uses the last order.
            List<int> seatNums = Math.Abs(_rotation) switch
            {
                0 => [3, 0, 1, 2],
                90 => [0, 1, 2, 3],
                180 => [1, 2, 3, 0],
                _ => [2, 3, 0, 1]
            };
            // Seats are looked up by SeatNumber, not by position, because an earlier call may
            // already have reordered the list.
            Seats = seatNums.Select(s => Seats.FirstOrDefault(ss => ss.SeatNumber == s)!).ToList();
        }
        // Assigned last, so the Seats notification it raises comes after the seat list and seat
        // transforms are updated.
        RotateTransform = rotate;
    }

    [RelayCommand]
    private void RotateTopView(object param)
    {
        switch (param as string)
        {
            // A null or non-string parameter leaves the rotation unchanged, "up" adds 90, and any
            // other string subtracts 90; adding 360 first keeps the result non-negative, e.g. 0
            // becomes 270.
            case null:
                return;

            case "up":
                _rotation = (_rotation + 90) % 360;
                break;

            default:
                _rotation = (_rotation + 360 - 90) % 360;
                break;
        }
        UpdateChildRotations();
        // Saved after it is applied, so the next construction starts from this rotation.
        Settings.Default.topview_rotate = _rotation;
        Settings.Default.Save();
    }

    public void Dispose()
    {
        foreach (SingleSeatViewModel seat in Seats)
        {
            seat.Dispose();
        }
    }

    /// <summary>
    /// Seat numbers are zero-based; an unknown number is ignored, and a null name is stored as
    /// empty.
    /// </summary>
    public void SetPanelistName(int seatNum, string fullName)
    {
        SingleSeatViewModel? seatViewModel = Seats.FirstOrDefault(s => s.SeatNumber == seatNum);
        if (seatViewModel is not null)
        {
            seatViewModel.PanelistName = fullName ?? string.Empty;
        }
    }

    /// <summary>
    /// Each flag change is copied to every seat currently in Seats.
    /// </summary>
    partial void OnShowNoseMasksChanged(bool value) => Seats?.ForEach(s => s.ShowNoseMasks = value);
    partial void OnShowPanelNamesChanged(bool value) => Seats?.ForEach(s => s.ShowPanelNames = value);
    partial void OnEnableCanvasClickChanged(bool value) => Seats?.ForEach(s => s.BreathCanvasView.EnableCanvasClick = value);
    /// <summary>
    /// Raises the event with the seat's zero-based number, but does nothing while panel assignment
    /// is disabled.
    /// </summary>
    [RelayCommand]
    private void AssignSeat(SingleSeatViewModel seat)
    {
        if (EnablePanelAssignment)
        {
            AssignToSeat?.Invoke(this, seat.SeatNumber);
        }
    }

    [RelayCommand]
    private void ClearSeatAssignment(SingleSeatViewModel seat)
    {
        if (EnablePanelAssignment)
        {
            ClearSeat?.Invoke(this, seat.SeatNumber);
        }
    }
}
