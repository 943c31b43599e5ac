/*
 * Seats LIMS panelists on the device for the session by keeping Session.Panel and each panelist's
 * Seat in step. The device top view is created on first use. Its seat clicks call AssignToSeat and
 * ClearSeat, and every change of Session.Panel rewrites the names it shows. AvailablePanelists is
 * recomputed on each read, so each change announces it by hand, together with the state of the
 * overview command. Dispose unhooks the top view from Session.Panel and disposes it, if it was
 * ever made.
 */
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.Stores;
using EvoControl.ViewModels.DeviceTopView;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Data;

namespace EvoControl.ViewModels;

/// <summary>
/// Page that seats the panelists of the session (Session.Panel with their Seat): pick a LIMS
/// panelist, then a seat of the device top view.
/// </summary>
public partial class PanelistSelectionViewModel : ViewModelBase, IPageViewModel, IDisposable
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<PanelistSelectionViewModel>();

    private readonly IServiceProvider _serviceProvider;
    private readonly WinoseStore _winoseStore;
    /// <summary>
    /// Stays null until the view first reads TopViewModel.
    /// </summary>
    private DeviceTopViewModel? _topViewModel;
    /// <summary>
    /// Set together with the top view. Without a top view nothing runs in Dispose.
    /// </summary>
    private Action? _disposeTopViewModel;

    public SessionViewModel Session { get; }

    public PanelistSelectionViewModel(SessionViewModel session, WinoseStore winoseStore, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _winoseStore = winoseStore;
        Session = session;
        Header = Resources.NavTargetPanelSelection;
    }

    /// <summary>
    /// The LIMS panelists not yet seated.
    /// </summary>
    public List<PanelistModel> AvailablePanelists => _winoseStore.Panelists.Where(p => !Session.Panel.Contains(p)).ToList();

    [ObservableProperty]
    private PanelistModel? _selectedPanelist;

    /// <summary>
    /// The seats of the device, made when the view first asks for them; they show the seated names.
    /// </summary>
    public DeviceTopViewModel TopViewModel => _topViewModel ??= CreateTopViewModel();

    private DeviceTopViewModel CreateTopViewModel()
    {
        // The top view comes from the service provider and is disposed by this page's Dispose.
        var topViewModel = _serviceProvider.GetRequiredService<DeviceTopViewModel>();
        topViewModel.EnablePanelAssignment = true;
        topViewModel.ShowPanelNames = true;
        // Seat clicks on the top view change the panel through this page's methods.
        topViewModel.AssignToSeat += (_, seat) => AssignToSeat(seat);
        topViewModel.ClearSeat += (_, seat) => ClearSeat(seat);
        // Any change of Session.Panel, from this page or elsewhere, refreshes the seat names.
        Session.Panel.CollectionChanged += ShowSeatedNames;
        // Stored before the first ShowSeatedNames call below, which dereferences _topViewModel and
        // would throw on null.
        _topViewModel = topViewModel;
        // The closure keeps both the handler and this top view, so Dispose can undo both.
        _disposeTopViewModel = () =>
        {
            Session.Panel.CollectionChanged -= ShowSeatedNames;
            topViewModel.Dispose();
        };
        // Fills in the names once, for panelists seated before the top view existed.
        ShowSeatedNames(null, null);
        return topViewModel;
    }

    private void ShowSeatedNames(object? sender, NotifyCollectionChangedEventArgs? e)
    {
        // Every seat is rewritten, with an empty name where nobody sits, so a cleared seat loses
        // its old name.
        var seatMap = Session.SeatMap;
        foreach (var seat in _topViewModel!.Seats)
            _topViewModel.SetPanelistName(seat.SeatNumber, seatMap.TryGetValue(seat.SeatNumber, out var panelist) ? panelist.ToString() : string.Empty);
    }

    /// <summary>
    /// The panelists are loaded again each time the page is entered.
    /// </summary>
    public override void OnNavigateToCompleted() => LoadPanelistsCommand.Execute(null);

    [RelayCommand]
    private async Task LoadPanelists()
    {
        try
        {
            await _winoseStore.LoadPanelists();
        }
        catch (Exception ex)
        {
            // A failed load is logged and shown but not rethrown. The list is still announced
            // below with whatever the store holds.
            Logger.Warning("Failed to load the panelists {ErrorMessage}", ex.Message);
            ShowLimsError(_serviceProvider, ex.Message);
        }
        OnPropertyChanged(nameof(AvailablePanelists));
    }

    /// <summary>
    /// Seats the selected panelist at the (zero-based) seat, in place of whoever sat there.
    /// </summary>
    public void AssignToSeat(int seat)
    {
        // Nothing happens without a selected panelist.
        if (SelectedPanelist is not { } panelist) return;
        // Whoever sat at this seat leaves the panel first, so a seat never holds two panelists.
        ClearSeat(seat);
        // Removed before the new seat is set, so a panelist already seated elsewhere moves instead
        // of appearing twice. The Add below then raises CollectionChanged with the new seat
        // already in place.
        Session.Panel.Remove(panelist);
        panelist.Seat = seat;
        Session.Panel.Add(panelist);
        // Clearing the selection keeps the next click from seating the same panelist again.
        SelectedPanelist = null;
        OnPropertyChanged(nameof(AvailablePanelists));
        NavigateToSessionOverviewCommand.NotifyCanExecuteChanged();
    }

    public void ClearSeat(int seat)
    {
        // Only the first panelist on that seat is removed; an empty seat does nothing.
        if (Session.Panel.FirstOrDefault(p => p.Seat == seat) is not { } seated) return;
        Session.Panel.Remove(seated);
        // The panelist leaves the panel without a stale seat number.
        seated.Seat = null;
        OnPropertyChanged(nameof(AvailablePanelists));
        NavigateToSessionOverviewCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The overview needs at least one seated panelist.
    /// </summary>
    public bool CanNavigateToSessionOverview => Session.Panel.Count > 0;

    [RelayCommand(CanExecute = nameof(CanNavigateToSessionOverview))]
    private void NavigateToSessionOverview()
    {
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<SessionOverviewViewModel>();
    }

    [RelayCommand]
    private void NavigateBackToSampleSelection()
    {
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<SampleSelectionViewModel>();
    }

    public void Dispose() => _disposeTopViewModel?.Invoke();
}
