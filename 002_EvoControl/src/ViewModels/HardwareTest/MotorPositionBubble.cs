/*
 * Holds one marker on a motor's circular position display: its observable status and motor index,
 * plus a fixed screen point and angle.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Olfactometer.Motors;

namespace EvoControl.ViewModels.HardwareTest;

public partial class MotorPositionBubble : ObservableObject
{
    [ObservableProperty]
    private MotorStatus state;

    [ObservableProperty]
    private int index;

    public Point Position { get; set; }
    public double DegreePos { get; set; }
}
