using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvoControl.Measurement;

namespace EvoControl.ViewModels;

/// <summary>
/// The reply matrix of a round: one row of replies per panel member, one column per series step.
/// </summary>
public class MatrixViewModel : ObservableObject
{
    public ObservableCollection<ObservableCollection<SingleResponse>> Replies { get; init; } = [];

    public List<string> Series { get; init; } = [];

    public List<string> PanelMemberNames { get; init; } = [];
}
