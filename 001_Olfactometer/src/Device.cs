/*
 * Connects to a controller at the IP address in a DeviceRecord and builds its parts from that
 * record: two dilution stepper motors and a panel motor with fixed step maps, power outputs and
 * analog inputs, memory, seats, panel selection and a dilution system. Every part that issues
 * commands is subscribed to one shared command queue, which carries them to the device. Motor
 * status events are passed straight to this class's subscribers, while device-state events from
 * the queue, the motors and the seats are merged and rate-limited. ConfigureEvo must succeed
 * before UpdateSeatAvailability or Disconnect can do their work, because both use members that
 * only ConfigureEvo assigns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json;
using Olfactometer.Data;
using Olfactometer.Evo;

namespace Olfactometer
{
    public class Device : INotifyPropertyChanged, IDeviceStateSupplier
    {
        /// <summary>
        /// Starts as an empty record so PanelCount can be read before ConfigureEvo runs;
        /// ConfigureEvo then replaces it with the caller's record.
        /// </summary>
        private DeviceRecord _record = new DeviceRecord();
        private bool _status;
        private PanelMotorMapping _currentPanel = new PanelMotorMapping();
        private OutputAggregateBase _outputs;
        private DilutionSystem _dilutionSystem;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<MotorStatusEventArgs> MotorStatusChanged;
        public event EventHandler<DeviceStateEventArgs> DeviceState;

        public VirtualSeatService VirtualSeatService { get; set; }

        /// <summary>
        /// Eight slots; slot i becomes true when a seat numbered i exists, so only seat numbers 0
        /// to 7 are ever shown.
        /// </summary>
        public List<bool> AvailableSeats { get; set; } = new List<bool> { false, false, false, false, false, false, false, false };

        public ObservableCollection<DeviceStateEventArgs> ErrorLog { get; set; }

        public bool Status
        {
            get => _status;
            set
            {
                _status = value;
                NotifyPropertyChanged(nameof(Status));
            }
        }

        public DeviceRecord MetaData
        {
            get => _record;
            private set
            {
                _record = value;
                NotifyPropertyChanged(nameof(MetaData));
            }
        }

        /// <summary>
        /// Needs SeatAggregate, so it throws before ConfigureEvo has run. Example: if seats 0 and 3
        /// exist, the list becomes true, false, false, true, then four false. The list is changed
        /// in place, so one notification covers every slot.
        /// </summary>
        public void UpdateSeatAvailability()
        {
            for (int i = 0; i < AvailableSeats.Count; i++)
            {
                AvailableSeats[i] = SeatAggregate.Seats.Exists(x => x.Seat == i);
            }
             
            NotifyPropertyChanged(nameof(AvailableSeats));
        }

        public DeviceModel ModelData { get; set; }

        /// <summary>
        /// Reads and writes go to the current record, so after ConfigureEvo this reports the
        /// PanelCount of the caller's record.
        /// </summary>
        public int PanelCount
        {
            get => _record.PanelCount;
            private set
            {
                _record.PanelCount = value;
                NotifyPropertyChanged(nameof(PanelCount));
            }
        }

        internal CommandQueueBase CommandQueue { get; set; }

        public PanelMotorMapping CurrentPanel
        {
            get => _currentPanel;
            private set
            {
                _currentPanel = value;
                NotifyPropertyChanged(nameof(CurrentPanel));
            }
        }

        public OutputAggregateBase Outputs
        {
            get => _outputs;
            private set
            {
                _outputs = value;
                NotifyPropertyChanged(nameof(Outputs));
            }
        }

        public DilutionSystem DilutionSystem
        {
            get => _dilutionSystem;
            private set
            {
                _dilutionSystem = value;
                NotifyPropertyChanged(nameof(DilutionSystem));
            }
        }

        public MemoryBase Memory { get; private set; }

        public SeatAggregateBase SeatAggregate { get; private set; }

        public PanelSelectBase PanelSelect { get; private set; }

        /// <summary>
        /// The event args carry their own handler, so the queue's feedback is processed by whatever
        /// handler the sender attached.
        /// </summary>
        protected virtual void OnActorFeedback(object sender, ActorFeedbackEventArgs e)
        {
            e.FeedbackHandler(e);
        }

        protected virtual void OnMotorStatusChangedEvent(object sender, MotorStatusEventArgs e)
        {
            MotorStatusChanged?.Invoke(sender, e);
        }

        public IStepperMotor Dilution1 { get; set; }
        public IStepperMotor Dilution2 { get; set; }
        public IStepperMotor PanelStepper { get; set; }

        /// <summary>
        /// Keeps CurrentPanel in step with PanelSelect; this handler is subscribed in ConfigureEvo
        /// and removed in Disconnect.
        /// </summary>
        protected void OnPanelIndexChanged(object sender, PanelIndexChangedEventArgs e)
        {
            CurrentPanel = e.NewPanelIndex;
        }

        public static readonly ILog Logger = LogManager.GetLogger("Device");

        /// <summary>
        /// useEncoder is applied to all three motors, disablePressureGauge skips the analog inputs,
        /// bindTarget goes to the seat aggregate, and skipSerial turns off its serial check. Any
        /// failure, including a malformed address in IPAddress.Parse, reaches the catch block
        /// below.
        /// </summary>
        public async Task ConfigureEvo(DeviceRecord devRecord, bool useEncoder = true, bool disablePressureGauge = false, IPAddress bindTarget = null, 
            bool skipSerial = false)
        {
            try
            {
                // The queue is created first so the catch block can dispose it whatever step fails
                // later; Init is awaited before any part is built.
                CommandQueue = new CommandQueue();
                await CommandQueue.Init(IPAddress.Parse(devRecord.Address));

                Logger.Info($"Encoder usage {useEncoder}");

                // Eight positions spaced 1600 steps apart, so position k maps to 1600 × k, for
                // example position 7 to 11200.
                Dilution1 = new EvoMotorBase
                {
                    Descriptor = devRecord.Dilution1,
                    Type = MotorType.Dilution1,
                    StepMap = new[] { 0, 1600, 3200, 4800, 6400, 8000, 9600, 11200 }.ToList(),
                    EnableEncoder = useEncoder
                };

                Dilution2 = new EvoMotorBase
                {
                    Descriptor = devRecord.Dilution2,
                    Type = MotorType.Dilution2,
                    StepMap = new[] { 0, 1600, 3200, 4800, 6400, 8000, 9600, 11200 }.ToList(),
                    EnableEncoder = useEncoder
                };

                // Six panel positions, each close to 12800 × k / 6 with the fraction dropped; for
                // example k = 2 gives 4266.67, stored as 4266. Any variant not listed throws, so
                // the queue is disposed and the exception rethrown.
                var panelMap = new List<int>();
                switch (devRecord.Variant)
                {

                    case DeviceVariant.Evolution:
                    case DeviceVariant.EvoEight:
                    case DeviceVariant.EvoNine:
                    case DeviceVariant.EvolutionEightSeat:
                        panelMap.AddRange(new[] { 0, 2133, 4266, 6400, 8533, 10666 });
                        break;
                    default:
                        throw new ArgumentException($"unknown device variant/type {devRecord.Variant}");
                }

                PanelStepper = new EvoPanelMotor
                {
                    Descriptor = devRecord.PanelStepper,
                    Type = MotorType.Panel,
                    StepMap = panelMap,
                    EnableEncoder = useEncoder
                };

                Logger.Info($"Device Type is {Enum.GetName(typeof(DeviceVariant), devRecord.Variant)}");

                // The step maps are logged as comma-separated lists, for example
                // "0,1600,3200,...".
                var stepMapInfo = string.Join(",", Dilution1.StepMap.Select(x => x.ToString()));
                var stepMapInfo2 = string.Join(",", Dilution2.StepMap.Select(x => x.ToString()));
                var stepMapInfo3 = string.Join(",", PanelStepper.StepMap.Select(x => x.ToString()));

                Logger.Info($"Step Map Dilution 1: {stepMapInfo}");
                Logger.Info($"Step Map Dilution 2: {stepMapInfo2}");
                Logger.Info($"Step Map Panel Motor: {stepMapInfo3}");

                // Only records in the digital-out bank become Outputs, and each one starts with
                // State false whatever the record holds.
                Outputs = new EvoOutputAggregate();

                // establish power outputs
                devRecord.Outputs.Where(o => o.Bank == OutputAggregateBase.DigitalOutBank)
                    .Select(o => new Output
                    {
                        Wired = o.Wired,
                        State = false,
                        Name = o.Name,
                        Bank = o.Bank,
                        OtherWired = o.OtherWired
                    })
                    .ToList()
                    .ForEach(o =>
                    {
                        Logger.Info($"configured power output {o}");
                        Outputs.Outputs.Add(o);
                    });

                // Records in the analog-in bank become inputs starting at value 0; when the gauge
                // is disabled, no inputs are added at all.
                if (!disablePressureGauge)
                {
                    // establish analog input
                    devRecord.Outputs.Where(o => o.Bank == OutputAggregateBase.AnalogInBank)
                        .Select(o => new AnalogInput
                        {
                            Wired = o.Wired,
                            Value = 0,
                            Name = o.Name
                        })
                        .ToList()
                        .ForEach(o =>
                        {
                            Logger.Info($"configured analog input {o}");
                            Outputs.Inputs.Add(o);
                        });
                }
                else
                {
                    Logger.Info("pressure input ignored/disabled");
                }

                Memory = new EvoMemory();
                
                SeatAggregate = new EvoSeatAggregate(bindTarget)
                {
                    DeviceSerial = devRecord.Serial,
                    SkipSerialCheck = skipSerial
                };

                // Takes PanelStepper, so the panel motor must already be built at this point;
                // Setup then reads the same record.
                PanelSelect = new EvoPanelSelect(PanelStepper);
                PanelSelect.Setup(devRecord);

                // Dilutions are copied into a new list, and the DilutionSystem gets that list
                // rather than the record's own collection.
                var dilutions = new List<DilutionSetting>();
                foreach (var dilution in devRecord.Dilutions)
                {
                    dilutions.Add(dilution);
                    Logger.Debug($"adding dilution {dilution.Detail}");
                }

                // Outputs was assigned an EvoOutputAggregate above, so this check gives
                // DilutionSystem the typed reference it needs.
                if (!(Outputs is EvoOutputAggregate evoOut))
                {
                    throw new InvalidOperationException("EvoOut object expected.");
                }

                DilutionSystem = new DilutionSystem(dilutions, Dilution1, Dilution2, evoOut)
                {
                    StageDelay = devRecord.StageDelay,
                    PWMBlank = devRecord.PWMBlank,
                    Stage29Valve = devRecord.Stage29Valve
                };

                // wire up status
                Dilution1.MotorStatusChanged += OnMotorStatusChangedEvent;
                Dilution2.MotorStatusChanged += OnMotorStatusChangedEvent;
                PanelStepper.MotorStatusChanged += OnMotorStatusChangedEvent;

                // wire up actor update
                CommandQueue.ActorFeedback += OnActorFeedback;

                // wire up command
                Dilution1.CommandEvent += CommandQueue.Enqueue;
                Dilution2.CommandEvent += CommandQueue.Enqueue;
                PanelStepper.CommandEvent += CommandQueue.Enqueue;
                Memory.CommandEvent += CommandQueue.Enqueue;
                Outputs.CommandEvent += CommandQueue.Enqueue;

                // MetaData is only replaced once every part is built. PanelCount is notified
                // separately because its getter reads from the record but has no notification of
                // its own.
                MetaData = devRecord;

                NotifyPropertyChanged(nameof(PanelCount));

                PanelSelect.PanelIndexChanged += OnPanelIndexChanged;

                // The queue, the motors and the seats all send device-state events into one
                // handler, so the throttle in OnDeviceError applies across all of them together.
                CommandQueue.DeviceState += DeviceStateEvent;
                Dilution1.DeviceState += DeviceStateEvent;
                Dilution2.DeviceState += DeviceStateEvent;
                PanelStepper.DeviceState += DeviceStateEvent;
                SeatAggregate.DeviceState += DeviceStateEvent;

                // Seat service activation comes last because it needs SeatAggregate to be built
                // already.
                VirtualSeatService = new VirtualSeatService(SeatAggregate);
                VirtualSeatService.Activate();

            }
            catch (Exception exception)
            {
                // The exception is logged as indented JSON and the queue's connection closed.
                // "throw;" rethrows it with its original stack trace.
                Logger.Error($"{JsonConvert.SerializeObject(exception, Formatting.Indented)}");
                CommandQueue?.Dispose();
                throw;
            }

            // Logged only when configuration succeeded, since the catch block rethrows.
            Logger.Info("done.");
        }

        private void DeviceStateEvent(object sender, DeviceStateEventArgs e)
        {
            OnDeviceError(e);
        }

        /// <summary>
        /// Null until the first event, so the first device-state event always gets through.
        /// </summary>
        private DateTimeOffset? _lastMessageTimeStamp;

        protected void OnDeviceError(DeviceStateEventArgs e)
        {
            // send these at most every few seconds

            var ts = DateTimeOffset.UtcNow;

            // Example: events at 0 s, 3 s and 6 s: the 0 s event is sent, the 3 s event is
            // dropped, and the 6 s event is sent. An event exactly 5 s after the last one sent is
            // dropped, because the comparison is strict. Dropped events are discarded, not queued.
            if (_lastMessageTimeStamp == null || _lastMessageTimeStamp.Value.AddSeconds(5) < ts)
            {
                DeviceState?.Invoke(this, e);

                _lastMessageTimeStamp = ts;
            }
        }

        /// <summary>
        /// Status is cleared before the try block, so it reads false even if teardown fails. Any
        /// exception, such as a NullReferenceException when ConfigureEvo never completed, is logged
        /// and stops the remaining steps.
        /// </summary>
        public void Disconnect()
        {
            Status = false;
            try
            {
                Logger.Info("Disconnecting from device.");
                VirtualSeatService.Deactivate();
                // Command subscriptions are removed before the queue is disposed, so the parts can
                // no longer enqueue commands to it.
                Dilution1.CommandEvent -= CommandQueue.Enqueue;
                Dilution2.CommandEvent -= CommandQueue.Enqueue;
                PanelStepper.CommandEvent -= CommandQueue.Enqueue;
                Memory.CommandEvent -= CommandQueue.Enqueue;
                Outputs.CommandEvent -= CommandQueue.Enqueue;

                CommandQueue.DeviceState -= DeviceStateEvent;
                Dilution1.DeviceState -= DeviceStateEvent;
                Dilution2.DeviceState -= DeviceStateEvent;
                PanelStepper.DeviceState -= DeviceStateEvent;
                SeatAggregate.DeviceState -= DeviceStateEvent;

                Dilution1.MotorStatusChanged -= OnMotorStatusChangedEvent;
                Dilution2.MotorStatusChanged -= OnMotorStatusChangedEvent;
                PanelStepper.MotorStatusChanged -= OnMotorStatusChangedEvent;

                // These setters raise PropertyChanged, so bound views see the parts go away.
                DilutionSystem = null;

                Outputs = null;

                Memory = null;

                PanelSelect.PanelIndexChanged -= OnPanelIndexChanged;
                CommandQueue.ActorFeedback -= OnActorFeedback;

                // The queue and the seat aggregate are disposed last, after every handler that
                // refers to them has been detached.
                CommandQueue.Dispose();
                SeatAggregate.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error($"failed to dispose actors, {e.Message}");
            }
        }

        /// <summary>
        /// Every caller in this class passes its property name with nameof, so the CallerMemberName
        /// default is never used.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
