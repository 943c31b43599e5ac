using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Measurement.Standards.Methods;
using EvoControl.Properties;
using EvoControl.UserInterface;
using Microsoft.Extensions.DependencyInjection;
using Olfactometer.Base;
using Olfactometer.Motors;

namespace EvoControl.ViewModels.DialogModels;

public partial class SeriesEditorViewModel : ObservableObject
{
    private readonly UserInterfaceHost _mainWindow;
    private readonly SessionViewModel _session;
    private readonly bool _methodUsesBlanks;

    public SeriesEditorViewModel(Device device, UserInterfaceHost mainWindow, IServiceProvider serviceProvider, SessionViewModel session)
    {
        _mainWindow = mainWindow;
        _session = session;
        // Получить список доступных концентраций из моторной панели устройства, кроме холостых.
        NonBlankDilutions = device.DilutionSystem.Dilutions.Where(x => !x.IsBlank).Select(x => x.Value).OrderByDescending(x => x).ToList();
        //Создать VM для списка выбранных разбавлений.
        SelectedDilutions = serviceProvider.GetRequiredService<DilutionSeriesViewModel>();
        SelectedDilutions.FromCollection(session.Series.Steps);
        // Clear the selection after loading so that nothing in the session series starts out
        // selected.
        SelectedDilutions.SelectedDilution = null;
        SelectedDilutions.SelectedIndex = -1;
        SelectedDilutions.CanAcceptDrop = true;
        // Создать VM для списка доступных разбавлений.
        AvailableDilutions = serviceProvider.GetRequiredService<DilutionSeriesViewModel>();
        // Заполняем из объекта прибора. Он содержит в себе значения всех концентраций.
        AvailableDilutions.FromCollection(device.DilutionSystem.Dilutions);
        AvailableDilutions.EnableEdits = false;
        AvailableDilutions.CanStartDrag = true;
        // A session with no selected method counts as not using blanks.
        _methodUsesBlanks = session.SelectedMethod?.UsesBlanks == true;
    }
    // Список всех концентраций в приборе
    public DilutionSeriesViewModel AvailableDilutions { get; set; }
    // Список выбранных для сессии концентраций.
    public DilutionSeriesViewModel SelectedDilutions { get; set; }
    // Список доступных для режима генерации концентраций
    public IReadOnlyList<double> NonBlankDilutions { get; }

    /// <summary>
    /// Сгенерировать серию на основе всех доступных концентраций.
    /// </summary>
    [RelayCommand]
    private void GenerateLimitSeries()
    {
        SelectedDilutions.FromCollection(MakeSeries(AvailableDilutions.Steps));
    }
    /// <summary>
    /// Сгенерировать серию на основе всех доступных концентраций с последующим перемешиванием.
    /// </summary>
    [RelayCommand]
    private void GenerateRandomSeries()
    {
        SelectedDilutions.FromCollection(MakeSeries(AvailableDilutions.Steps, randomize: true));
    }
    /// <summary>
    /// Сгенерировать серию на основе всех доступных концентраций по возрастанию.
    /// </summary>
    [RelayCommand]
    private void GenerateAscendingSeries()
    {
        SelectedDilutions.FromCollection(MakeSeries(AvailableDilutions.Steps, ascending: true));
    }
    /// <summary>
    /// Случайно вставляет холостую пробу в последовательность.
    /// Первая и последняя концентрация в ряду сохраняются, холостая не ставится
    /// в соседние позиции существующих холостых.
    /// </summary>
    /// <param name="dilutionsIn">Серия, в которую вставляются холостые.</param>
    /// <param name="blankStep">Описание шага холостой пробы.</param>
    /// <param name="randomBlanks">Сколько холостых вставить.</param>
    /// <param name="placedBlanks">Сколько холостых удалось вставить фактически.</param>
    /// <param name="isRandomRow">
    /// Признак режима перемешивания: при <c>true</c> холостые ставятся в любом месте ряда,
    /// без поэтапного ограничения его части.
    /// </param>
    public static List<DilutionSetting> InsertRandomBlanksLimit(IReadOnlyList<DilutionSetting> dilutionsIn, DilutionSetting blankStep, int randomBlanks, out int placedBlanks, bool isRandomRow = false)
    {
        // Work on a copy so the caller's list is left unchanged; placedBlanks is always set, even
        // when nothing is asked for.
        List<DilutionSetting> dilutions = new(dilutionsIn);
        placedBlanks = 0;
        if (randomBlanks <= 0)
            return dilutions;

        List<int> candidatePositions = [];
        int percentageMarkIndex = 0;
        List<double> percentageMarks = isRandomRow
            ? [1.0]
            : [0.3333333333333333, 0.5, 0.6666666666666666, 1.0];

        do
        {
            // The window grows through 1/3, 1/2, 2/3 and the whole row, but only when the current
            // window has no free spot. The mark is kept after a successful insert, and the limit
            // is recomputed as the row grows. Example: 6 steps at mark 1/3 gives ceil(2) = 2, so
            // only position 1 is a candidate.
            int limit = (int)Math.Ceiling(percentageMarks[percentageMarkIndex] * dilutions.Count);
            // Cap at Count - 1 so that dilutions[i + 1] below stays in range and the last step is
            // never displaced.
            if (limit == dilutions.Count)
                limit--;

            // Start at 1 so the first step stays first. Inserting at i puts the blank between
            // steps i - 1 and i.
            for (int i = 1; i < limit; i++)
            {
                // Skip a spot if either neighbour is already a blank, or if the step it would push
                // down is one. This keeps blanks from sitting next to each other.
                if (dilutions[i - 1].IsBlank || dilutions[i].IsBlank || dilutions[i + 1].IsBlank)
                    continue;

                candidatePositions.Add(i);
            }

            // Even the full row has no free spot, so stop early. placedBlanks then tells the
            // caller how many are missing.
            if (candidatePositions.Count == 0 && percentageMarkIndex == percentageMarks.Count - 1)
                return dilutions;

            if (candidatePositions.Count == 0)
            {
                percentageMarkIndex++;
                candidatePositions.Clear();
                continue;
            }

            // The upper bound of Next is exclusive, so any candidate can be picked.
            int position = candidatePositions[Random.Shared.Next(0, candidatePositions.Count)];
            dilutions.Insert(position, blankStep);
            candidatePositions.Clear();
            randomBlanks--;
            placedBlanks++;
        } while (randomBlanks > 0);

        return dilutions;
    }

    /// <summary>
    /// Случайное перемешивание ряда: каждый элемент меняется местами со случайно выбранным из
    /// оставшихся (Fisher–Yates), так что все порядки равновероятны.
    /// </summary>
    private static List<DilutionSetting> ShuffleRow(IReadOnlyList<DilutionSetting> dilutions)
    {
        List<DilutionSetting> shuffledDilutions = new(dilutions);
        for (int i = 0; i < shuffledDilutions.Count; i++)
        {
            int j = Random.Shared.Next(i, shuffledDilutions.Count);
            (shuffledDilutions[i], shuffledDilutions[j]) = (shuffledDilutions[j], shuffledDilutions[i]);
        }
        return shuffledDilutions;
    }

    /// <summary>
    /// Сгенерировать ряд на основе всех доступных концентраций над порогом.
    /// </summary>
    /// <param name="allDilutions">Все доступные концентрации.</param>
    /// <param name="randomize">Признак необходимости создания рандомизированной серии.</param>
    /// <param name="ascending">Создаёт серию по возрастанию, если true.</param>
    private List<DilutionSetting> MakeSeries(IReadOnlyList<DilutionSetting> allDilutions, bool randomize = false, bool ascending = false)
    {
        double lowerLimit = Settings.Default.lower_limit;
        double upperLimit = Settings.Default.upper_limit;
        // Создаём список концентраций между lowerLimit и upperLimit, по убыванию или по возрастанию.
        DilutionSetting? blank = allDilutions.FirstOrDefault(d => d.IsBlank);
        // Without a blank step in the device, no series is built at all, even for methods without
        // blanks.
        if (blank is null)
            return [];

        IEnumerable<DilutionSetting> inRange = allDilutions
            .Where(d => !d.IsBlank && d.Value <= upperLimit && d.Value >= lowerLimit);
        List<DilutionSetting> dilutions = (ascending
            ? inRange.OrderBy(d => d.Value)
            : inRange.OrderByDescending(d => d.Value))
            .ToList();
        // Если включено dil_series_use_all вычищаем половину концентраций. Меняется состав в настройках разных концентраций,
        // например, 8 концентраций с 6.25 до 100 заменяются на 4 с 12.5 до 100.
        if (Settings.Default.dil_series_use_all == "True")
        {
            // Keeps every second step counted from the highest value, so 8 steps become 4 and an
            // ascending row holds the same ones as a descending row.
            dilutions = dilutions.Where((_, i) => (ascending ? dilutions.Count - 1 - i : i) % 2 == 0).ToList();
        }

        if (!_methodUsesBlanks && dilutions.Count > 0)
        {
            if (_session.SelectedMethod is KoreaES09301Method && ascending)
            {
                // Repeats the first step of the ascending row, which is its lowest value, at the
                // start.
                dilutions = dilutions.Prepend(dilutions[0]).ToList();
            }

            // Methods without blanks return here, so no blanks are inserted and no warning is
            // shown.
            return randomize ? ShuffleRow(dilutions) : dilutions;
        }

        // Shuffle before inserting blanks, so the random blanks keep their neighbour rule and are
        // not moved afterwards.
        if (randomize)
            dilutions = ShuffleRow(dilutions);


        dilutions = InsertRandomBlanksLimit(dilutions, blank, Settings.Default.random_blank_count, out int blankCount, isRandomRow: randomize);
        // Warn when the row had too few free spots for the configured number of random blanks. The
        // series is still returned.
        if (blankCount < Settings.Default.random_blank_count)
            _ = System.Windows.MessageBox.Show(_mainWindow, Resources.BlankPlacementFailed, Resources.AttentionNoun, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

        //Добавляем холостые в начало серии.
        for (int i = 0; i < Settings.Default.start_blank_count; i++)
        {
            // Start blanks are added after random placement, so the neighbour rule does not cover
            // them. A random blank at position 1 can end up next to them.
            dilutions.Insert(0, blank);
        }

        return dilutions;
    }
}
