/*
 * Holds an editable, ordered list of dilution steps for a device, classifies the list's order, and
 * exposes editing commands for the view. The three classifiers skip blank steps and compare
 * neighbouring values. Every command acts relative to SelectedIndex and can execute only while
 * EnableEdits is true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Olfactometer.Motors;

namespace EvoControl.ViewModels;

public partial class DilutionSeriesViewModel : ObservableObject
{
    private Olfactometer.Base.Device _device;
    [ObservableProperty] 
    private bool _enableEdits;
    [ObservableProperty] 
    private bool _canStartDrag;
    [ObservableProperty] 
    private bool _canAcceptDrop;
    [ObservableProperty] 
    private int _selectedIndex;
    [ObservableProperty] 
    private DilutionSetting? _selectedDilution;

    public DilutionSeriesViewModel(Olfactometer.Base.Device device)
    {
        _device = device;
        Steps = [];
        EnableEdits = true;
    }
    
    public ObservableCollection<DilutionSetting> Steps { get; set; }
    public DilutionSetting this[int index] => Steps[index];
    public int Count => Steps.Count;

    public void FromCollection(IEnumerable<DilutionSetting> collection)
    {
        // Replaces the collection instance rather than its items, so raising the change notice is
        // needed for bindings to pick up the new list.
        Steps = new ObservableCollection<DilutionSetting>(collection);
        OnPropertyChanged(nameof(Steps));
    }

    public bool IsLimitSeries()
    {
        // Returns true when the non-blank values never rise: 5, 3, 3, 1 passes and 5, 6 fails. An
        // empty or one-step list also passes.
        var steps = Steps.Where(x => !x.IsBlank).ToList();
        
        for (var i = 0; i < steps.Count - 1; i++)
            if (steps[i].Value < steps[i + 1].Value)
                return false;

        return true;
    }
    
    public bool IsRandomizedSeries()
    {
        var steps = Steps.Where(x => !x.IsBlank).ToList();
        var hasDescending = false;
        for (var i = 0; i < steps.Count - 1; i++)
            if (steps[i].Value > steps[i + 1].Value)
            {
                hasDescending = true;
                break;
            }

        var hasAscending = false;
        for (var i = 0; i < steps.Count - 1; i++)
            if (steps[i].Value < steps[i + 1].Value)
            {
                hasAscending = true;
                break;
            }

        // Requires both a drop and a rise: 1, 3, 2 is randomized, while 3, 2, 1 is not. Fewer than
        // three non-blank steps can never qualify.
        return hasDescending && hasAscending;
    }

    public bool IsAscendingSeries()
    {
        // Returns true for non-decreasing values, so all-equal values count as both ascending and
        // limit series.
        var steps = Steps.Where(x => !x.IsBlank).ToList();
        
        for (var i = 0; i < steps.Count - 1; i++)
            if (steps[i].Value > steps[i + 1].Value)
                return false;

        return true;
    }

    #region Commands

    [RelayCommand(CanExecute = nameof(EnableEdits))]
    private void RemoveCurrentStep()
    {
        // The bounds check makes out-of-range selections such as -1 do nothing.
        if (SelectedIndex >= 0 &&
            SelectedIndex < Steps.Count)
            Steps.RemoveAt(SelectedIndex);
    }

    [RelayCommand(CanExecute = nameof(EnableEdits))]
    private void MoveUp()
    {
        // Index 0 is already at the top, so it is excluded.
        if (SelectedIndex >= 1 &&
            SelectedIndex < Steps.Count)
            Steps.Move(SelectedIndex, SelectedIndex - 1);
    }

    [RelayCommand(CanExecute = nameof(EnableEdits))]
    private void MoveDown()
    {
        if (SelectedIndex >= 0 &&
            SelectedIndex < Steps.Count - 1)
            Steps.Move(SelectedIndex, SelectedIndex + 1);
    }

    [RelayCommand(CanExecute = nameof(EnableEdits))]
    private void BlankBelow()
    {
        var blank = _device.DilutionSystem.Dilutions
            .FirstOrDefault(s => s.IsBlank);
        if (blank is null) return;

        // With an empty list and SelectedIndex -1, this branch appends the blank.
        if (SelectedIndex == Steps.Count - 1)
            Steps.Add(blank);
        else
            Steps.Insert(SelectedIndex + 1, blank);
    }

    [RelayCommand(CanExecute = nameof(EnableEdits))]
    private void BlankAbove()
    {
        var blank = _device.DilutionSystem.Dilutions
            .FirstOrDefault(s => s.IsBlank);
        if (blank is null) return;

        // Clamping turns a selection of -1 into an insertion at the top.
        Steps.Insert(Math.Max(0, SelectedIndex), blank);
    }

    #endregion
}
