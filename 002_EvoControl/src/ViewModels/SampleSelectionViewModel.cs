/*
 * Lets the user pick the session's samples from those loaded from the LIMS, filtered by the search
 * text in the shared filter settings. Adding or removing a sample changes Session.Samples, then
 * announces AvailableSamples, which is recomputed on every read, and rechecks whether the panel
 * selection page may open. Every filter change also announces AvailableSamples; Dispose removes
 * the handler that does so.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.Stores;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Data;

namespace EvoControl.ViewModels;

/// <summary>
/// Page that chooses the samples of the session (Session.Samples) from the LIMS samples.
/// </summary>
public partial class SampleSelectionViewModel : ViewModelBase, IPageViewModel, IDisposable
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<SampleSelectionViewModel>();

    private readonly IServiceProvider _serviceProvider;
    private readonly WinoseStore _winoseStore;

    public SessionViewModel Session { get; }

    public SampleFilterSettings Filter { get; }

    public SampleSelectionViewModel(SessionViewModel session, WinoseStore winoseStore, SampleFilterSettings filter, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _winoseStore = winoseStore;
        Session = session;
        Filter = filter;
        Header = Resources.NavTargetSampleSelection;
        // The page follows every filter property change until Dispose removes this handler.
        Filter.PropertyChanged += OnFilterChanged;
    }

    /// <summary>
    /// The LIMS samples that match the filter and are not yet in the session.
    /// </summary>
    public List<SampleModel> AvailableSamples => _winoseStore.Samples
        .Where(s => !Session.Samples.Contains(s) && (s.Name ?? string.Empty).Contains(Filter.SearchText ?? string.Empty, StringComparison.CurrentCultureIgnoreCase))
        .ToList();

    /// <summary>
    /// Any filter property change, not only the search text, reruns the query. The query matches
    /// the search text anywhere in the name, ignoring case in the current culture, so "ros" finds
    /// "Rose". A null name or search counts as empty, and an empty search matches every sample.
    /// </summary>
    private void OnFilterChanged(object? sender, PropertyChangedEventArgs e) => OnPropertyChanged(nameof(AvailableSamples));

    /// <summary>
    /// The samples are fetched again each time the page is entered.
    /// </summary>
    public override void OnNavigateToCompleted() => LoadSamplesCommand.Execute(null);

    [RelayCommand]
    private async Task LoadSamples()
    {
        try
        {
            await _winoseStore.LoadSamples();
        }
        catch (Exception ex)
        {
            // A failed load is logged and shown. The list is still announced with whatever the
            // store holds.
            Logger.Warning("Failed to load the samples {ErrorMessage}", ex.Message);
            ShowLimsError(_serviceProvider, ex.Message);
        }
        OnPropertyChanged(nameof(AvailableSamples));
    }

    [RelayCommand]
    private void AddSample(SampleModel? sample)
    {
        // A null parameter from the view is ignored.
        if (sample == null) return;
        // There is no duplicate check here; the list on offer only holds samples not yet in the
        // session.
        Session.Samples.Add(sample);
        OnPropertyChanged(nameof(AvailableSamples));
        NavigateToPanelSelectionCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemoveSample(SampleModel? sample)
    {
        if (sample == null) return;
        Session.Samples.Remove(sample);
        OnPropertyChanged(nameof(AvailableSamples));
        NavigateToPanelSelectionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Panel selection opens only when at least one sample is chosen.
    /// </summary>
    public bool CanNavigateToPanelSelection => Session.Samples.Count > 0;

    [RelayCommand(CanExecute = nameof(CanNavigateToPanelSelection))]
    private void NavigateToPanelSelection()
    {
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<PanelistSelectionViewModel>();
    }

    [RelayCommand]
    private void NavigateBackToSessionSettings()
    {
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<SessionSettingsViewModel>();
    }

    /// <summary>
    /// Unhooks the constructor's handler, so the filter no longer calls into this page.
    /// </summary>
    public void Dispose() => Filter.PropertyChanged -= OnFilterChanged;
}
