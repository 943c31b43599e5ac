using CommunityToolkit.Mvvm.ComponentModel;
using EvoControl.Stores;

namespace EvoControl.ViewModels;

/// <summary>
/// The host window's data context: the page that navigation made current.
/// </summary>
public class MainViewModel : ObservableObject
{
    private readonly NavigationStore _navigationStore;

    public ViewModelBase? CurrentViewModel => _navigationStore.CurrentViewModel;

    public MainViewModel(NavigationStore navigationStore)
    {
        _navigationStore = navigationStore;
        _navigationStore.CurrentViewModelChanged += () => OnPropertyChanged(nameof(CurrentViewModel));
    }
}
