using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Olfactometer.Base;
using Serilog;

namespace Olfactometer.PowerOutputs;

/// <summary>
/// A single analog input. Typicaly temperature or pressure sensor.
/// </summary>
public class AnalogInput
{
    public AnalogInput()
    {
    }

    public string Name { get; set; }
    public int Wired { get; set; }

    // current value
    public int Value { get; set; }

    public override string ToString()
    {
        // Bank always shows the AnalogInBank constant.
        return $"AnalogIn {Name} wired at port {Wired}, Bank={OutputAggregateBase.AnalogInBank}";
    }
}

/// <summary>
/// A single digital output at the controller. This can be any of the outputs provided by the controller.
/// </summary>
public class Output : INotifyPropertyChanged
{
    /// <summary>
    /// Runtime state only. State is not serialized.
    /// </summary>
    private bool _state;

    public Output()
    {
    }

    public string Name { get; set; }

    // indicator.
    [JsonIgnore]
    public bool State
    {
        get => _state;
        set
        {
            // PropertyChanged is raised only when the value actually changes.
            if (value == _state)
                return;
            _state = value;
            OnPropertyChanged();
        }
    }

    public List<int> OtherWired { get; init; } = [];

    public int Wired { get; set; }

    /// <summary>
    /// The default matches DigitalOutBank. ToString prints the constant, not this property.
    /// </summary>
    public int Bank { get; init; } = OutputAggregateBase.DigitalOutBank;

    public override string ToString()
    {
        return
            $"[Digital Output {Name} wired at port {Wired}, State={State}, Bank={OutputAggregateBase.DigitalOutBank}, Others={string.Join(",", OtherWired)}]";
    }
    /// <summary>
    /// Heating and PWM are hidden under a case-insensitive match. A null Name throws here.
    /// </summary>
    public bool IsCustomerVisible => !Name.Equals("Heating", StringComparison.
        InvariantCultureIgnoreCase) && !Name.Equals("PWM", StringComparison
        .InvariantCultureIgnoreCase);

    /// <summary>
    /// property changed implementation
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Aggregates, bundles low-level access to controller outputs and inputs.
/// </summary>
public abstract class OutputAggregateBase : IActor, INotifyPropertyChanged
{
    /// <summary>
    /// analog input bank
    /// </summary>
    public const int AnalogInBank = 5;
    /// <summary>
    /// PWM configuration value bank
    /// </summary>
    public const int PwmBank = 3;
    /// <summary>
    /// digital outputs are bank 2
    /// </summary>
    public const int DigitalOutBank = 2;
    protected static readonly ILogger Logger = Log.ForContext<OutputAggregateBase>();
    public ObservableCollection<AnalogInput> Inputs { get; set; } = [];

    public List<Output> Outputs { get; protected set; } = [];

    /// <summary>
    /// Manipulate controller digital outputs. Implementation differ by
    /// LPT or UDP controlling back-end.
    /// </summary>
    /// <param name="which">output to set</param>
    /// <param name="newState">state to change to</param>
    public abstract void SetOutput(int which, bool newState);

    public abstract bool? ToggleOutput(int which);

    public abstract void GetAnalogOutput(int which);

    /// <summary>
    /// find physical output from description. </summary>
    /// <param name="name">name of output as in configuration file</param>
    /// <param name="wired">physiocal output wired to physical plug</param>
    /// <returns>true true if output found</returns>
    public bool GetOutputByName(string name, out int wired)
    {
        // The first case-insensitive name match wins. wired is -1 when nothing matches.
        var op = Outputs.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

        if (op != null)
        {
            wired = op.Wired;
            return true;
        }

        wired = -1;
        return false;
    }

    public bool? GetOutputStateByName(string name)
    {
        var op =
            Outputs.FirstOrDefault(op =>
                op.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

        return op?.State;
    }

    public bool? GetOutputStateByWire(int wired)
    {
        // The first output on that wire wins. The result is null when none is wired there.
        var op = Outputs.FirstOrDefault(op => op.Wired == wired);

        return op?.State;
    }


    public bool GetInputByName(string name, out int wired)
    {
        var input = Inputs.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

        if (input != null)
        {
            wired = input.Wired;
            return true;
        }

        wired = -1;
        return false;
    }

    public event EventHandler<CommandEventArgs>? CommandEvent;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnCommandEvent(CommandEventArgs e)
    {
        CommandEvent?.Invoke(this, e);
    }

    /// <summary>
    /// An empty property name conventionally tells listeners that all properties may have changed.
    /// </summary>
    protected void OnOutputsChanged(string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
