using System.Net;
using Olfactometer.Data;
using Olfactometer.Evo;
using Olfactometer.Motors;
using Olfactometer.PowerOutputs;
using Olfactometer.TouchInterface;
using Serilog;
using ActorFeedbackEventArgs = Olfactometer.Base.ActorFeedbackEventArgs;
namespace Olfactometer.Base;
/// <summary>
/// Owns the command queue and every actor on it; ConfigureEvo must run before any motor, output or
/// aggregate property is read.
/// </summary>
public class Device : IDeviceStateSupplier
{
    private static readonly ILogger Logger = Log.ForContext<Device>();
    /// <summary>
    /// The first panel port version (DeviceRecord.PanelPortVersion: "there are currently 2").
    /// </summary>
    public const int DEVICE_PANELPORT_ORIGINAL = 1;
    public DeviceRecord MetaData { get; private set; } = new();
    /// <summary>
    /// the currently presented nose panel
    /// </summary>
    public PanelMotorMapping CurrentPanel { get; private set; } = new();
    
    /// <summary>
    /// Null until the first state message goes out, so the first one always passes the throttle.
    /// </summary>
    private DateTimeOffset? _lastMessageTimeStamp;
    
    /// <summary>
    /// determine if the software thinks we are still connected to the device
    /// </summary>
    public bool Status { get; set; }
    
    public DeviceModel ModelData { get; set; }
    
    /// <summary>
    /// number of panels this devices natively supports, configured
    /// </summary>
    public int PanelCount {
        get => MetaData.PanelCount;
        private set => MetaData.PanelCount = value;
    }

    private CommandQueue CommandQueue { get; set; }
    
    /// <summary>
    /// the outputs and inputs of the device
    /// </summary>
    /// <returns></returns>
    public OutputAggregateBase Outputs { get; private set; }
    
    /// <summary>
    /// the dilution valve system of the olfactometer (they will share the same mixing chamber, along with mixing system...)
    /// </summary>
    /// <returns></returns>
    public DilutionSystem DilutionSystem { get; private set; }
    
    /// <summary>
    /// the aggregator of the seats and sensors, configured
    /// </summary>
    /// <returns></returns>
    public SeatAggregateBase SeatAggregate { get; private set; }
    
    /// <summary>
    /// facility to operate on the panels themselves
    /// </summary>
    /// <returns></returns>
    public PanelSelectBase PanelSelect { get; private set; }
    
    /// <summary>
    /// propagated feedback from the command queue
    /// </summary>
    public event EventHandler<DeviceStateEventArgs> DeviceState;

    /// <summary>
    /// actor feedback passes straight through the device object
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    protected void OnActorFeedback(object? sender, ActorFeedbackEventArgs e)
    {
        // Invokes the handler carried in the event, so a command queued without a handler would
        // fail here when its feedback arrives.
        e.FeedbackHandler(e);
    }

    /// <summary>
    /// the Dilution1 motor (general regulation of intensity)
    /// </summary>
    public IStepperMotor Dilution1 { get; private set; }

    /// <summary>
    /// The dilution 2 motor, based on the map of the required sector-wheel map (target concentrations)
    /// </summary>
    public IStepperMotor Dilution2 { get; private set; }

    /// <summary>
    /// the panel stepper motor provides access to reach the different seats respectively
    /// </summary>
    public IStepperMotor PanelStepper { get; private set; }

    /// <summary>
    /// Keeps CurrentPanel in step with the panel selector; this only happens after ConfigureEvo has
    /// subscribed it.
    /// </summary>
    private void OnPanelIndexChanged(object? sender, PanelIndexChangedEventArgs e)
    {
        CurrentPanel = e.NewPanelIndex;
    }

    private void DeviceStateEvent(object? sender, DeviceStateEventArgs e)
    {
        OnDeviceError(e);
    }

    /// <summary>
    /// Forwards at most one state message every five seconds; the rest are dropped, not queued. A
    /// message at 0s passes, ones at 3s and 5s are dropped, one at 5.1s passes. Severity is not
    /// checked, so a fatal message can be dropped too.
    /// </summary>
    private void OnDeviceError(DeviceStateEventArgs e)
    {
        //only let messages pass every 5s. Do not flood, spam
        var now = DateTimeOffset.UtcNow;
        if (_lastMessageTimeStamp == null || _lastMessageTimeStamp.Value.AddSeconds(5) < now)
        {
            DeviceState?.Invoke(this, e);
            _lastMessageTimeStamp = now;
        }
    }
    
    /// <summary>
    /// sets up the device (starts command queue, aggregators and setups the motors as well, also referenced etc.).
    /// This is the all-in-one function that also makes sure the device points into the right directions at die end of the setup, and that it is in a known position (referenced/houming)
    /// </summary>
    /// <param name="devRecord">the device record/configuration to utilise</param>
    /// <param name="useEncoder">if the motors use an encoder</param>
    /// <param name="disablePressureGauge"></param>
    /// <param name="bindTarget"></param>
    public async Task ConfigureEvo(DeviceRecord devRecord, bool useEncoder = true, bool disablePressureGauge = false, IPAddress? bindTarget = null, bool skipSerial = false)
    {
        //Step 1 - configure command queue
        CommandQueue = new CommandQueue();
        // The queue must be running before any actor is wired to it, and the address must parse or
        // setup stops here with nothing else built.
        await CommandQueue.Init(IPAddress.Parse(devRecord.Address));
        
        //Step 2 - configure all hardware actors
        Logger.Information("Encoder usage {UseEncoder}", useEncoder);
        
        //dilution 1
        Dilution1 = new EvoMotorBase
        {
            Descriptor = devRecord.Dilution1,
            Type = MotorType.Dilution1,
            StepMap = [
                0, 
                1600, 
                3200,
                4800,
                6400,
                8000,
                9600,
                11200,
            ],
            EnableEncoder = useEncoder
        };
        
        //dilution 2
        Dilution2 = new EvoMotorBase()
        {
            Descriptor = devRecord.Dilution2,
            Type = MotorType.Dilution2,
            StepMap = [
                0,
                1600,
                3200,
                4800,
                6400,
                8000,
                9600,
                11200,
            ],
            EnableEncoder = useEncoder
        };
        
        
        //panel stepper selection
        //the panel assumes it is centered at #2 in the panel (defined by the map index) - equals main sector/main seat position
        var motMap = new List<int>();
        // Every known variant shares one six-position panel map; Unknown or an unlisted value
        // throws, after the queue has already been started, so the queue is closed first.
        switch (devRecord.Variant)
        {
            case DeviceVariant.EvoEight:
            case DeviceVariant.Evolution:
            case DeviceVariant.EvoNine:
            case DeviceVariant.EvolutionEightSeat:
            {
                // Roughly 2133 steps apart, matching six equal sectors of a 12800-step turn (12800
                // / 6 ≈ 2133.3), rounded down at each stop.
                motMap.AddRange(new []
                {
                    0,
                    2133,
                    4266,
                    6400,
                    8533,
                    10666
                });
                break;
            }
            default:
            {
                CommandQueue.Dispose();
                throw new ArgumentException($"unknown device variant/type {devRecord.Variant}");
            }
        }
        
        PanelStepper = new EvoPanelMotor()
        {
            Descriptor = devRecord.PanelStepper,
            Type = MotorType.Panel,
            StepMap = motMap,
            EnableEncoder = useEncoder
        };
        Logger.Information("Device Type is {Name}", Enum.GetName(devRecord.Variant));

        // The step maps are logged so the positions actually used can be read back from the log.
        var map1 = string.Join(",", Dilution1.StepMap.Select(x => x.ToString()));
        var map2 = string.Join(",", Dilution2.StepMap.Select(x => x.ToString()));
        var map3 = string.Join(",", PanelStepper.StepMap.Select(x => x.ToString()));
        Logger.Information("Step Map Dilution 1: {StepMapDil1}", map1);
        Logger.Information("Step Map Dilution 2: {StepMapDil2}", map2);
        Logger.Information("Step Map Panel Motor: {PanelMotorStepMap}", map3);

        // Outputs must be the Evo aggregate, because the dilution system is built from it further
        // down.
        Outputs = new EvoOutputAggregate();
        
        //power outputs
        devRecord.Outputs.Where(o => o.Bank == OutputAggregateBase.DigitalOutBank).Select(o => new Output
        {
            Wired = o.Wired,
            State = false,
            Name = o.Name,
            Bank = o.Bank,
            OtherWired = o.OtherWired
        }).ToList().ForEach(o =>
        {
            Logger.Information("configured power output {Output}", o);
            Outputs.Outputs.Add(o);
        });

        // With the gauge disabled, bank 5 entries in the record are skipped and no analog inputs
        // exist.
        if (!disablePressureGauge)
        {
            //analog In
            devRecord.Outputs.Where(o => o.Bank == OutputAggregateBase.AnalogInBank).Select(o => new AnalogInput
            {
                Wired = o.Wired,
                Value = 0,
                Name = o.Name
            }).ToList().ForEach(o =>
            {
                Logger.Information("configured analog input {AnalogInput}", o);
                Outputs.Inputs.Add(o);
            });
        }
        else
        {
            Logger.Information("pressure input ignored/disabled");
        }
        
        //seat aggregate
        SeatAggregate = new EvoSeatAggregate(bindTarget) { DeviceSerial = devRecord.Serial, SkipSerialCheck = skipSerial };

        //panel select
        PanelSelect = new EvoPanelSelect(PanelStepper);
        // Setup receives the full record while MetaData still holds the previous one, which is
        // only replaced further down.
        PanelSelect.Setup(devRecord);

        //dilution settings
        var ds = new List<DilutionSetting>();
        foreach (var d in devRecord.Dilutions)
        {
            ds.Add(d);
            Logger.Debug("adding dilution {DilDetail}", d.Detail);
        }

        // Guards the cast required by DilutionSystem; it holds as long as Outputs is built as
        // EvoOutputAggregate above.
        if(Outputs is not EvoOutputAggregate evoOut) throw new InvalidOperationException("EvoOut object expected.");
        DilutionSystem = new DilutionSystem(ds, Dilution1, Dilution2, evoOut)
        {
            StageDelay = devRecord.StageDelay,
            PWMBlank = devRecord.PWMBlank,
            Stage29Valve = devRecord.Stage29Valve
        };

        //Step 3 - register events
        CommandQueue.ActorFeedback += OnActorFeedback;
        // Actor commands reach the queue only from this point on; commands raised earlier are not
        // sent.
        Dilution1.CommandEvent += CommandQueue.Enqueue;
        Dilution2.CommandEvent += CommandQueue.Enqueue;
        PanelStepper.CommandEvent += CommandQueue.Enqueue;
        Outputs.CommandEvent += CommandQueue.Enqueue;

        // MetaData, and with it PanelCount, only changes after all actors are built, so a throw
        // earlier leaves the old record in place.
        MetaData = devRecord;
        
        PanelSelect.PanelIndexChanged += OnPanelIndexChanged;
        
        // Every state source goes through the same throttle, so messages from different actors
        // also suppress each other.
        CommandQueue.DeviceState += DeviceStateEvent;
        Dilution1.DeviceState += DeviceStateEvent;
        Dilution2.DeviceState += DeviceStateEvent;
        PanelStepper.DeviceState += DeviceStateEvent;
        SeatAggregate.DeviceState += DeviceStateEvent;
    }

    /// <summary>
    /// Status is cleared first so the connection reads as lost even if the teardown below throws.
    /// </summary>
    public void Disconnect()
    {
        Status = false;
        // Any throw here, such as calling this before ConfigureEvo, is only logged, and the
        // remaining unsubscribes and disposals are skipped.
        try
        {
        Logger.Information("Disconnecting from device.");
        //remove the associated events, first
        Dilution1.CommandEvent -= CommandQueue.Enqueue;
        Dilution2.CommandEvent -= CommandQueue.Enqueue;
        PanelStepper.CommandEvent -= CommandQueue.Enqueue;
        Outputs.CommandEvent -= CommandQueue.Enqueue;
        CommandQueue.DeviceState -= DeviceStateEvent;
        Dilution1.DeviceState -= DeviceStateEvent;
        Dilution2.DeviceState -= DeviceStateEvent;
        PanelStepper.DeviceState -= DeviceStateEvent;
        SeatAggregate.DeviceState -= DeviceStateEvent;
        
        // Cleared before PanelSelect is used, so afterwards these properties are null and need
        // ConfigureEvo to run again.
        DilutionSystem = null; //no need to dispose
        Outputs = null; //do not need to close them specifically, considering this is going to close the socket connection...
        PanelSelect.PanelIndexChanged -= OnPanelIndexChanged;
        CommandQueue.ActorFeedback -= OnActorFeedback;
        //stop the queue
        CommandQueue.Dispose();
        ((IDisposable)SeatAggregate).Dispose();
        }
        catch (Exception e)
        {
            Logger.Error("failed to dispose actors, {AnyExMessage}", e.Message);
        }
    }
}
