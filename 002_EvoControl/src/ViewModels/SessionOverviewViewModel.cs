/*
 * Drives the session overview page. It collects room conditions, edits or rearranges the dilution
 * series, reloads a stored measurement, excludes panelists or rounds, and saves or discards
 * results before moving to the next page. State is shared through the injected SessionViewModel:
 * results, current sample, series and selected method are read and written there. After each
 * change to the results, MeasurementStandard.UpdateMeasurementWideResults recomputes them and
 * Session.ForceRefreshBindings updates the view. Windows, stores, the device and navigation are
 * resolved from the service provider whenever a command runs, and both saving and discarding end
 * with a medium flush of the device.
 */
using CommunityToolkit.Mvvm.Input;
using EvoControl.Dialogs;
using EvoControl.Measurement;
using EvoControl.Measurement.Scripting.Flushing;
using EvoControl.Measurement.Standards;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using EvoControl.Services;
using EvoControl.Stores;
using EvoControl.UserInterface;
using EvoControl.ViewModels.DialogModels;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Olfactometer.Base;

namespace EvoControl.ViewModels;

public sealed partial class SessionOverviewViewModel : ViewModelBase, IPageViewModel
{
    private static readonly Serilog.ILogger Logger = Serilog.Log.ForContext<SessionOverviewViewModel>();

    /// <summary>
    /// Resolves the main window, stores, device and navigation on demand inside each command rather
    /// than holding them as fields.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    public SessionViewModel Session { get; }

    public SessionOverviewViewModel(SessionViewModel session, IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        Session = session;
        Header = Resources.SessionOverviewHeader;
    }

    [ObservableProperty]
    public partial bool IsPanelScreening { get; set; }

    /// <summary>
    /// Called by the generated IsPanelScreening setter only when the value actually changes. It
    /// recomputes the measurement-wide results with the new screening flag so the shown figures
    /// follow the toggle.
    /// </summary>
    partial void OnIsPanelScreeningChanged(bool value)
    {
        MeasurementStandard.UpdateMeasurementWideResults(Session.ResultsCurrentSample, IsPanelScreening);
        Session.ForceRefreshBindings();
    }

    [RelayCommand]
    private void ShowFlushDialog()
    {
        // The main window becomes the owner, so the flush dialog stays modal above it.
        var mainWindow = _serviceProvider.GetRequiredService<UserInterfaceHost>();
        var flushDialogViewModel = _serviceProvider.GetRequiredService<FlushDialogViewModel>();
        var flushDialog = new FlushDialog
        {
            Owner = mainWindow,
            DataContext = flushDialogViewModel
        };
        flushDialog.ShowDialog();
    }

    [RelayCommand]
    private async Task ContinueMeasurement()
    {
        // Only a sample with a positive Id can have stored measurements, so for any other sample
        // this command does nothing.
        if (Session.CurrentSample is { Id: > 0 } sample)
        {
            var mainWindow = _serviceProvider.GetRequiredService<UserInterfaceHost>();
            var winoseStore = _serviceProvider.GetRequiredService<WinoseStore>();

            var existingMeasurementsVm = new LoadExistingMeasurementsViewModel(Session.CurrentSample) { WinoseStore = winoseStore };
            // The measurement list is loaded before the dialog opens, so the user picks from a
            // filled list.
            await existingMeasurementsVm.ReloadMeasurementsCommand.ExecuteAsync(null);

            var existingMeasurementsDialog = new LoadExistingMeasurement
            {
                Owner = mainWindow,
                DataContext = existingMeasurementsVm
            };
            // ShowDialog returns a nullable bool, and only an explicit true (the user confirmed a
            // selection) loads the measurement.
            if (existingMeasurementsDialog.ShowDialog() is true)
            {
                var measurement = existingMeasurementsVm.SelectedItem;
                measurement.SampleModel = Session.CurrentSample;
                // First throws if no available method has the stored UsedMethod key, so the
                // measurement loads only when its method is still offered.
                var method = MeasurementStandard.AvailableMethods.First(x => x.ScriptKey == measurement.UsedMethod);
                Session.SelectedMethod = method;
                Session.PresentationTime = measurement.PresentationTime;
                Session.ResultsCurrentSample = measurement;
                if (method.ScriptKey == MeasurementKey.CustomQuality)
                {
                    try
                    {
                        // The message below reads the custom quality values from Settings after
                        // this parse and then saves them. If parsing throws, the warning is shown
                        // instead and nothing is saved.
                        method.ParseExtraOptions(measurement.ExtraOptions);

                        var message = string.Format(Resources.AlteredCustomQualitySettings,
                            Settings.Default.custom_quality_scale_start, 
                            Settings.Default.custom_quality_scale_end,
                            Settings.Default.custom_quality_halfsteps,
                            Settings.Default.ident_custom_quality_intensity ? Resources.IntensityMethodName : Resources.HedonicsMethodName);
                        Settings.Default.Save();

                        MessageBox.Show(mainWindow, message, Resources.AttentionNoun, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception)
                    {
                        MessageBox.Show(mainWindow, Resources.NoCustomOptions, Resources.AttentionNoun, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    
                }
                // Syncs the EN13725 setting to the loaded measurement's strict mode. It is changed
                // in memory here and persisted by the next Settings.Save, for example in
                // NavigateToMeasurement.
                if (Settings.Default.apply_standard != measurement.UsesStrictMode)
                {
                    MessageBox.Show(mainWindow, "Note: Loading this measurement altered the 'apply EN13725' setting.", Resources.AttentionNoun, MessageBoxButton.OK, MessageBoxImage.Information);
                    Settings.Default.apply_standard = measurement.UsesStrictMode;
                }

                // Setting the flag to false fires OnIsPanelScreeningChanged only if it was true,
                // so the next line recomputes explicitly in every case.
                IsPanelScreening = false;
                MeasurementStandard.UpdateMeasurementWideResults(Session.ResultsCurrentSample, false);
                Session.ForceRefreshBindings();
            }
        }
    }

    public override void OnNavigateToCompleted()
    {
        // With the standard applied, validation runs on arrival, so missing room conditions show
        // their errors at once instead of after the first edit.
        if (Settings.Default.apply_standard) ValidateAllProperties();
    }

    [RelayCommand]
    private async Task DiscardResults()
    {
        // The default button is No, so pressing Enter keeps the results.
        var result = MessageBox.Show(_serviceProvider.GetRequiredService<UserInterfaceHost>(),
            Resources.DiscardWarning, Resources.WarningNoun, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result is not MessageBoxResult.Yes)
        {
            return;
        }

        // Only the results are cleared; the sample stays in Session.Samples, so the same sample
        // can be measured again after the flush.
        Session.ResultsCurrentSample = null;
        IsPanelScreening = false;
        await RunPostSaveOrDiscardFlush();
    }

    /// <summary>
    /// The setter validates the Required rule at once and re-evaluates whether
    /// NavigateToMeasurementCommand can run. The same applies to Co2 and Humidity.
    /// </summary>
    [Required(AllowEmptyStrings = false, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = nameof(Resources.IsRequiredValidationMessage))]
    [ObservableProperty, Display(ResourceType = typeof(Resources), Name = nameof(Resources.TemperatureNoun))]
    [NotifyDataErrorInfo, NotifyCanExecuteChangedFor(nameof(NavigateToMeasurementCommand))]
    public partial double? Temperature { get; set; }

    [Required(AllowEmptyStrings = false, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = nameof(Resources.IsRequiredValidationMessage))]
    [ObservableProperty, Display(ResourceType = typeof(Resources), Name = nameof(Resources.Co2Level))]
    [NotifyDataErrorInfo, NotifyCanExecuteChangedFor(nameof(NavigateToMeasurementCommand))]
    public partial int? Co2 { get; set; }

    [Required(AllowEmptyStrings = false, ErrorMessageResourceType = typeof(Resources), ErrorMessageResourceName = nameof(Resources.IsRequiredValidationMessage))]
    [ObservableProperty, Display(ResourceType = typeof(Resources), Name = nameof(Resources.Humidity))]
    [NotifyDataErrorInfo, NotifyCanExecuteChangedFor(nameof(NavigateToMeasurementCommand))]
    public partial int? Humidity { get; set; }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true when the standard is off, or when all
    /// three values are set. For example, with apply_standard on and Co2 null, it is false.
    /// </summary>
    public bool CanNavigateToAnalysis => Temperature != null && Humidity != null && Co2 != null || !Settings.Default.apply_standard;

    [RelayCommand]
    private void ShowDilutionRowEditor()
    {
        var seriesEditor = _serviceProvider.GetRequiredService<SeriesEditorViewModel>();

        var dilutionRowEditor = new DilutionSeriesEditor
        {
            DataContext = seriesEditor,
            Owner = _serviceProvider.GetRequiredService<UserInterfaceHost>()
        };
        dilutionRowEditor.ShowDialog();

        // The session series is replaced only when the editor was accepted; cancelling leaves it
        // unchanged.
        if (dilutionRowEditor.DialogResult is true)
        {
            Session.Series.FromCollection(seriesEditor.SelectedDilutions.Steps);
        }
    }

    [RelayCommand]
    private void RearrangeBlankPositions()
    {
        // Keeps the number of leading blanks, removes every other blank, inserts new random blanks
        // and then restores the leading ones. For B B 5 B 4 3, two leading blanks are counted, 5 4
        // 3 remain, random blanks go in, and two blanks are put back in front.
        var allSteps = Session.Series.Steps.ToList();
        var isRandomized = Session.Series.IsRandomizedSeries();
        // The index of the first non-blank step equals the number of leading blanks. If every
        // step is blank it is -1 and the series stays unchanged.
        var firstNonBlankIndex = allSteps.FindIndex(x => !x.IsBlank);
        if (firstNonBlankIndex < 0) return;
        // Drops the leading blanks and also every blank that occurs later, leaving only real
        // dilution steps for the blank insertion.
        allSteps = allSteps
            .Skip(firstNonBlankIndex)
            .Where(d => !d.IsBlank)
            .ToList();
        // The blank dilution comes from the device's dilution system. If the device has none, the
        // method returns and the series stays as it was.
        var blank = _serviceProvider
            .GetRequiredService<Device>()
            .DilutionSystem
            .Dilutions
            .FirstOrDefault(d => d.IsBlank);
        if (blank is null) return;
        // The number of blanks comes from the random_blank_count setting, and the series' current
        // randomized state is passed on so the insertion can take it into account.
        var series = SeriesEditorViewModel.InsertRandomBlanksLimit(allSteps, blank, Settings.Default.random_blank_count, out _, isRandomized);
        // Each Insert at index 0 pushes one more blank to the front, so after the loop exactly
        // firstNonBlankIndex blanks lead the series again.
        for (var i = 0; i < firstNonBlankIndex; i++) series.Insert(0, blank);

        // The existing Steps collection is refilled in place rather than replaced, so anything
        // bound to it keeps its reference.
        Session.Series.Steps.Clear();
        series.ForEach(Session.Series.Steps.Add);
    }

    [RelayCommand]
    private void NavigateBackToPanelSelection()
    {
        _serviceProvider.GetRequiredService<NavigationService>().Navigate<PanelistSelectionViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanNavigateToAnalysis))]
    private void NavigateToMeasurement()
    {
        var mainWindow = _serviceProvider.GetRequiredService<UserInterfaceHost>();

        if (Settings.Default.apply_standard)
        {
            ValidateAllProperties();
            // The pattern "is not { }" matches null, so any missing room value blocks navigation
            // while the standard is applied.
            if (Temperature is not { } || Co2 is not { } || Humidity is not { })
            {
                MessageBox.Show(mainWindow, Resources.RoomConditionsMissing, Resources.AttentionNoun, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        else
        {
            // With the standard off, the room values are cleared so none are stored with the
            // session.
            Temperature = Co2 = Humidity = null;
        }

        Session.Temperature = Temperature;
        Session.Co2 = Co2;
        Session.Humidity = Humidity;
        // Persists settings, including an apply_standard value changed while continuing a stored
        // measurement.
        Settings.Default.Save();

        Logger.Information("Random {IsRandom} Ascending {Ascending} Limit {Limit}",
            Session.Series.IsRandomizedSeries(), Session.Series.IsAscendingSeries(), Session.Series.IsLimitSeries());

        var warning = Resources.WarningNoun;
        var proceed = Resources.ProceedAnyway;
        var dilutionSeriesMessage =
            MeasurementStandard.CheckDilutionSeries(Session.Series.Steps, Session.SelectedMethod);

        // A non-empty message from CheckDilutionSeries blocks navigation without any option to
        // proceed.
        if (!string.IsNullOrEmpty(dilutionSeriesMessage))
        {
            MessageBox.Show(mainWindow, dilutionSeriesMessage, Resources.AttentionNoun, MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // enforce standard warning
        if (!Settings.Default.apply_standard && 
            Session is { SelectedMethod.IsEN13725Method: true, ResultsCurrentSample: null, CurrentSample.IsReference: true } &&
            MessageBox.Show(mainWindow, $"{Resources.WarningNonStandardEnforcement} {proceed}", warning, MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.No)
        {
            return;
        }
        
        // standard violation: ES9301 - ascending series
        if (Session.SelectedMethod is KoreaES09301Method && !Session.Series.IsAscendingSeries() && 
            MessageBox.Show(mainWindow, Resources.SeriesShouldBeAscending, Resources.AttentionNoun, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
        {
            return;
        }

        // standard violation: tetrad estimation - ascending or random series
        var methodNotNull = Session.SelectedMethod!;
        // Threshold estimators other than TriangleBag and Es09301 ask for confirmation when the
        // series is randomized or ascending. The null-forgiving operator assumes a method has
        // already been selected on this page.
        if (methodNotNull is { IsThresholdEstimator: true, ScriptKey: not MeasurementKey.TriangleBag and not MeasurementKey.Es09301 } &&
            (Session.Series.IsRandomizedSeries() || Session.Series.IsAscendingSeries()) &&
            MessageBox.Show(mainWindow, Resources.RandomSeriesWarning, Resources.AttentionNoun, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
        {
            return;
        }

        _serviceProvider.GetRequiredService<NavigationService>().Navigate<AnalysisViewModel>();
    }

    [RelayCommand]
    private void ExcludePanelist(object parameter)
    {
        // The parameter must be a boxed long; an int or any other type is ignored, as is the case
        // with no results.
        if (parameter is not long id || Session.ResultsCurrentSample is null) return;
        MeasurementStandard.TogglePanelist(Session.ResultsCurrentSample, id);
        // TogglePanelist recomputes as if no panel screening ran; the page's screening state holds.
        MeasurementStandard.UpdateMeasurementWideResults(Session.ResultsCurrentSample, IsPanelScreening);
        Session.ForceRefreshBindings();
    }

    [RelayCommand]
    private void ExcludeRound(object parameter)
    {
        // Here the parameter must be a boxed int round number. A round that is not found leaves
        // the results unchanged.
        if (parameter is not int roundNumber || Session.ResultsCurrentSample is null) return;
        var roundToExclude = Session.ResultsCurrentSample.Rounds.FirstOrDefault(r => r.RoundNumber == roundNumber);
        if (roundToExclude == null) return;
        // Toggles inclusion, so running the command twice on the same round restores it.
        roundToExclude.IsIncluded = !roundToExclude.IsIncluded;
        MeasurementStandard.UpdateMeasurementWideResults(Session.ResultsCurrentSample, IsPanelScreening);
        Session.ForceRefreshBindings();
    }

    [RelayCommand]
    private void ShowMatrix(object parameter)
    {
        if (parameter is not int roundNumber) return;

        if (Session.ResultsCurrentSample is { } current)
        {
            var mainWindow = _serviceProvider.GetRequiredService<UserInterfaceHost>();

            var round = current.Rounds.FirstOrDefault(r => r.RoundNumber == roundNumber);
            if (round != null)
            {
                // One reply row is built per result, and the panel member names are collected in
                // the same order, so row i of the matrix belongs to name i.
                var replies = new ObservableCollection<ObservableCollection<SingleResponse>>();
                var panelMembers = new List<PanelistModel>();
                foreach (var res in round.Results)
                {
                    panelMembers.Add(res.Panelist);
                    replies.Add(new ObservableCollection<SingleResponse>(SingleResponseSerialization
                        .DeserializeToSingleResponseList(res.Replies, current.UsedMethod)));
                }

                // The round's series text is split on spaces and empty entries are dropped, so "a
                // b " becomes ["a", "b"].
                var series = round.Series.Split(' ').Where(x => x.Trim().Length > 0).ToList();
                new MatrixDialog
                {
                    Owner = mainWindow,
                    Title = $"{Resources.RoundNoun} {roundNumber} - {current.SampleModel.Name}",
                    DataContext = new MatrixViewModel
                    {
                        Series = series,
                        PanelMemberNames = panelMembers.Select(panelist => panelist.LastName).ToList(),
                        Replies = replies
                    }
                }.ShowDialog();
            }
            // This is logged whenever results exist, even if no round matched the number.
            Logger.Information("Showing matrix for round {RoundNumber}", roundNumber);
        }
    }
    
    [RelayCommand]
    private async Task SaveCurrentResults()
    {
        // Without results there is nothing to save, and no flush runs.
        if (Session.ResultsCurrentSample == null)
        {
            return;
        }

        try
        {
            var winoseStore = _serviceProvider.GetRequiredService<WinoseStore>();
            // If saving throws, control jumps to the outer catch, so the results, the sample list
            // and the screening flag stay unchanged and no flush runs.
            await winoseStore.SaveMeasurement(Session.ResultsCurrentSample);
            Logger.Information("Successfully stored measurement results, removing results.");

            if (Session.ResultsCurrentSample.SampleModel.IsReference)
            {
                // update panel member histories after updating. The results are stored by now, so
                // a failed reload is shown and the sample still moves on below.
                try
                {
                    var allPanelists = await winoseStore.LoadPanelists();
                    foreach (var panelMember in Session.Panel)
                    {
                        panelMember.MergeFrom(allPanelists.FirstOrDefault(reloaded => reloaded.Id == panelMember.Id));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning("Failed to reload the panelists {ErrorMessage}", ex.Message);
                    ShowLimsError(_serviceProvider, ex.Message);
                }
            }

            // Flushing runs only after a successful save. If saving throws, the results and the
            // sample list are kept and the error is shown.
            await RunPostSaveOrDiscardFlush();

            // initialize for next result
            Session.Samples.RemoveAt(0);
            Session.ResultsCurrentSample = null;
            IsPanelScreening = false;
            if (Session.Samples.Count == 0)
            {
                _serviceProvider.GetRequiredService<NavigationService>().Navigate<SampleSelectionViewModel>();
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("Failed to save measurement results {ErrorMessage}", ex.Message);
            ShowLimsError(_serviceProvider, ex.Message);
        }
    }

    private async Task RunPostSaveOrDiscardFlush()
    {
        var mainWindow = _serviceProvider.GetRequiredService<UserInterfaceHost>();
        var device = _serviceProvider.GetRequiredService<Device>();
        MessageBox.Show(mainWindow, Resources.FlushingBagWarning, Resources.WarningNoun, MessageBoxButton.OK, MessageBoxImage.Information);
        IsWorking = true;
        // The flush_sample setting serves both as the script's total flushing time and, read as
        // milliseconds, as the duration passed to StartScriptOperation. An extra valve is
        // requested only for a two-cup method; with no selected method, the comparison is false.
        var flushingScript = new FlushingScript
        {
            Olfactometer = device,
            Method = FlushMethod.MediumFlush,
            TotalFlushingTime = Settings.Default.flush_sample,
            ReportsProgress = true,
            NeedsExtraValve = Session.SelectedMethod?.CupCount == 2
        };
        await StartScriptOperation(flushingScript, Resources.FlushingIndicator, TimeSpan.FromMilliseconds(Settings.Default.flush_sample), true);
        IsWorking = false;
    }
}
