using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvoControl.Measurement;
using EvoControl.Measurement.Standards;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using Newtonsoft.Json;
using Olfactometer.Base;
using Olfactometer.Data;

namespace EvoControl.ViewModels;

/// <summary>
/// The running session: the samples still to measure, the panel on its seats, the method with
/// its dilution series and room conditions, and the results of the current sample.
/// </summary>
public partial class SessionViewModel : ObservableObject
{
    private readonly Device _device;

    public SessionViewModel(Device device, DilutionSeriesViewModel series)
    {
        _device = device;
        Series = series;
        Samples.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CurrentSample));
    }

    public DilutionSeriesViewModel Series { get; }

    /// <summary>
    /// The panelists in the order of the reply rows; each sits at its Seat.
    /// </summary>
    public ObservableCollection<PanelistModel> Panel { get; } = [];

    public IReadOnlyDictionary<int, PanelistModel> SeatMap =>
        Panel.Where(p => p.Seat.HasValue).ToDictionary(p => p.Seat!.Value);

    /// <summary>
    /// The samples still to measure; the first one is measured now and removed once saved.
    /// </summary>
    public ObservableCollection<SampleModel> Samples { get; } = [];

    public SampleModel? CurrentSample => Samples.FirstOrDefault();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResults))]
    private MeasurementResult? _resultsCurrentSample;

    public bool HasResults => ResultsCurrentSample is { Rounds.Count: > 0 };

    [ObservableProperty]
    private MethodConfigBase? _selectedMethod;

    /// <summary>
    /// Milliseconds.
    /// </summary>
    [ObservableProperty]
    private int _presentationTime;

    public double? Temperature { get; set; }

    public int? Co2 { get; set; }

    public int? Humidity { get; set; }

    /// <summary>
    /// Computes the round from the replies (one row per panelist of Panel, one column per series
    /// step), adds it to the results of the current sample and recomputes the measurement result.
    /// </summary>
    public void AddRoundResults(List<List<SingleResponse>> replies, DateTime startedAt)
    {
        var round = MeasurementStandard.ITEsForRound(this, replies, _device);
        round.StartedAt = startedAt;
        round.FinishedAt = DateTime.Now;

        ResultsCurrentSample ??= new MeasurementResult
        {
            UsedMethod = SelectedMethod!.ScriptKey,
            StandardIdentifier = Settings.Default.apply_standard ? MeasurementStandard.Identifier : 0,
            PresentationTime = PresentationTime,
            Sample = CurrentSample!.Id,
            SampleModel = CurrentSample,
            Temperature = Temperature,
            Co2 = Co2,
            Humidity = Humidity,
            Olfactometer = _device.ModelData?.Id,
            Calibration = _device.ModelData?.Calibration?.Id,
            ExtraOptions = SelectedMethod.GetExtraOptions() is { } extra ? JsonConvert.SerializeObject(extra) : string.Empty
        };

        round.RoundNumber = ResultsCurrentSample.Rounds.Count + 1;
        round.Measurement = ResultsCurrentSample.Id;
        ResultsCurrentSample.Rounds.Add(round);
        MeasurementStandard.UpdateMeasurementWideResults(ResultsCurrentSample);
        OnPropertyChanged(nameof(HasResults));
    }

    /// <summary>
    /// Tells the views that any value may have changed, e.g. inside the results; the results are
    /// set anew, so lists of the same instances rebuild their rows.
    /// </summary>
    public void ForceRefreshBindings()
    {
        var results = ResultsCurrentSample;
        ResultsCurrentSample = null;
        ResultsCurrentSample = results;
        OnPropertyChanged(string.Empty);
    }
}
