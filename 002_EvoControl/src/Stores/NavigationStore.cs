/*
 * Holds the current view model and raises CurrentViewModelChanged on every assignment, so
 * subscribers can swap the displayed view.
 */
using System;
using EvoControl.ViewModels;

namespace EvoControl.Stores;

public class NavigationStore
{
    public event Action? CurrentViewModelChanged;

    private ViewModelBase? _currentViewModel;
    public ViewModelBase? CurrentViewModel
        {
        get => _currentViewModel;
        set
        {
            // The event fires even when the same instance is assigned again.
            _currentViewModel = value;
            OnCurrentViewModelChanged();
            }
        }

    private void OnCurrentViewModelChanged()
    {
        CurrentViewModelChanged?.Invoke();
    }
    }
