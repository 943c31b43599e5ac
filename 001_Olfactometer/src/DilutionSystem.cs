/*
 * Moves two dilution stepper motors, and optionally a PWM output and a stage-29 valve output, to
 * reach a chosen dilution step. FromRealData builds single-mask, dual-mask and per-method
 * calibration dictionaries, then calls SwitchSet(1). SwitchSet writes the chosen dictionary's
 * values into the matching KnownDilutionSettings objects and publishes them as Dilutions.
 * SetDilution and SetToBlank look up a step in Dilutions and hand it to DriveTo, which sets PWM,
 * moves both motors (optionally deferring one) and switches the valve. Dilutions stays null until
 * SwitchSet has run once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using log4net;
using Olfactometer.Evo;

namespace Olfactometer
{
    public class DilutionSystem : INotifyPropertyChanged
    {
        
        /// <summary>
        /// SwitchSet overwrites Value and PWMValue on these same objects, so anyone holding this
        /// list sees each switch.
        /// </summary>
        private List<DilutionSetting> _knownDilutionSettings = new List<DilutionSetting>();
        public List<DilutionSetting> KnownDilutionSettings
        {
            get { return _knownDilutionSettings; }
            set
            {
                _knownDilutionSettings = value;
                NotifyPropertyChanged("KnownDilutionSettings");
            }
        }

        /// <summary>
        /// Holds only those known settings whose ID exists in the currently selected calibration
        /// set.
        /// </summary>
        private List<DilutionSetting> _dilutions;
        
        public List<DilutionSetting> Dilutions
        {
            get { return _dilutions; }
            private set
            {
                _dilutions = value;
                NotifyPropertyChanged("Dilutions");
            }
        }

        /// <summary>
        /// Both dictionaries are keyed by dilution ID. FromRealData fills them from Value1 and
        /// Value2 for IDs with a non-negative value, and adds a blank entry for ID 0.
        /// </summary>
        public readonly Dictionary<int, DilutionSetting> SingleMaskSet = new Dictionary<int, DilutionSetting>();
        public readonly Dictionary<int, DilutionSetting> DualMaskSet = new Dictionary<int, DilutionSetting>();

        /// <summary>
        /// Maps a method name to its own ID-keyed calibration. HasSetForMethod and SwitchSet look
        /// names up here with the dictionary's default, case-sensitive comparer.
        /// </summary>
        public readonly Dictionary<string, Dictionary<int, DilutionSetting>> PerMethodSets =
            new Dictionary<string, Dictionary<int, DilutionSetting>>();

        /// <summary>
        /// -1 means no PWM output. The constructor replaces it with the index of the output named
        /// "PWM" when the aggregate has one.
        /// </summary>
        private int PWMWired { get; } = -1;
        /// <summary>
        /// This is the PWM value for the artificial ID-0 blanks in FromRealData, so it must be set
        /// before that call to take effect.
        /// </summary>
        public int PWMBlank { get; set; }
        /// <summary>
        /// The delay in milliseconds given to Task.Delay for a deferred motor. A value of 0 or less
        /// turns deferral off, so both motors move at once.
        /// </summary>
        public int StageDelay { get; set; }

        /// <summary>
        /// Counts the DriveTo calls, so a deferred move sees whether a later dilution came after it.
        /// </summary>
        private int _driveCount;

        private IStepperMotor DilutionMotor1 { get; set; }
        private IStepperMotor DilutionMotor2 { get; set; }
        private EvoOutputAggregate Outputs { get; set; }

        /// <summary>
        /// outputs must not be null, because it is queried for a "PWM" output straight away.
        /// </summary>
        public DilutionSystem(List<DilutionSetting> dilutions, IStepperMotor dm1, IStepperMotor dm2, EvoOutputAggregate outputs)
        {
            KnownDilutionSettings = dilutions;
            DilutionMotor1 = dm1;
            DilutionMotor2 = dm2;
            Outputs = outputs;

            if (Outputs.GetOutputByName("PWM", out var outputIndex))
            {
                PWMWired = outputIndex;
                Logger.Info($"Dilution System with PWM-Out {PWMWired}");
            }
            else
            {
                Logger.Info("No outputs provided. (No PWM Support)");
            }
        }

        /// <summary>
        /// True only when the named set exists and has at least one entry. Every set that
        /// FromRealData adds holds at least the blank ID 0.
        /// </summary>
        public bool HasSetForMethod(string specialCalibrationName)
        {
            return PerMethodSets.ContainsKey(specialCalibrationName) && PerMethodSets[specialCalibrationName].Any();
        }

        /// <summary>
        /// DriveTo turns this named output on for dilution ID 29 and off for every other ID. A null
        /// or empty name skips the valve.
        /// </summary>
        public string Stage29Valve { get; set; }
        
        /// <summary>
        /// An unknown ID, or Dilutions still null before any SwitchSet, only logs an error and
        /// moves nothing. When absolute is false, M1 and M2 go to MoveToRelative instead of MoveTo.
        /// </summary>
        public void SetDilution(int dilutionID, bool absolute = true)
        {
            var detail = Dilutions?.FirstOrDefault(d => d.ID == dilutionID);

            if (detail != null)
            {
                DriveTo(detail, absolute);
            }
            else
            {
                Logger.Error($"Unknown dilution requested {dilutionID}");
            }
        }

        /// <summary>
        /// The setting must be one that Dilutions.Contains finds in the current set. Otherwise the
        /// call logs an error and does nothing.
        /// </summary>
        public void SetDilution(DilutionSetting dilutionSetting, bool absolute = true)
        {
            if (Dilutions.Contains(dilutionSetting))
            {
                DriveTo(dilutionSetting, absolute);
            }
            else
            {
                Logger.Error($"Unknown dilution requested {dilutionSetting}");
            }
        }

        /// <summary>
        /// ID 0 is the blank that FromRealData adds to every set. It is therefore selectable
        /// whenever KnownDilutionSettings contains ID 0.
        /// </summary>
        public void SetToBlank(bool absolute = true)
        {
            SetDilution(0, absolute);
        }

        
        /// <summary>
        /// Steps run in a fixed order: PWM, then the motors, then the stage-29 valve.
        /// </summary>
        protected void DriveTo(DilutionSetting setting, bool absolute)
        {
            Logger.Info(
                $"Setting dilution {setting.Detail}, with Delay {StageDelay}," +
                $" M1-Delay {setting.DelayFirstStage}, M2-Delay {setting.DelaySecondStage}");
            // For example, this call takes drive 5. If another DriveTo raises _driveCount to 6
            // before the delay ends, the deferred task compares 5 with 6 and returns.
            var drive = ++_driveCount;

            // A negative PWMValue, or a missing PWM output, skips this step. LastSetPWM fires only
            // when the value was actually written.
            if (setting.PWMValue >= 0 && PWMWired >= 0)
            {
                Outputs.SetPWM(PWMWired, setting.PWMValue);
                LastSetPWM?.Invoke(this, setting.PWMValue);
                Logger.Info($"DilutionSystem: adjust pwm to {setting.PWMValue}");
            }

            
            // Deferral needs both a stage flag and a positive StageDelay. If both flags are set,
            // only motor 1 waits.
            if ((setting.DelayFirstStage || setting.DelaySecondStage) && StageDelay > 0)
            {
                Logger.Debug(
                    $"Delaying Stage One: {setting.DelayFirstStage} Two: {setting.DelaySecondStage} by {StageDelay}");

                
                // With DelayFirstStage, motor 1 waits and motor 2 moves at once. With only
                // DelaySecondStage (the else branch), motor 2 waits and motor 1 moves at once.
                if (setting.DelayFirstStage)
                {
                    
                    // The task completes at its first await, so DriveTo returns, and the valve
                    // below is switched, before the deferred motor moves. A dilution set meanwhile
                    // drops the deferred move.
                    new Task(async () =>
                    {
                        
                        await Task.Delay(StageDelay);
                        if (drive != _driveCount)
                            return;
                        // absolute is captured from this call, so the deferred move uses the same
                        // absolute or relative mode as the immediate one.
                        if (absolute)
                            DilutionMotor1.MoveTo(setting.M1);
                        else
                            DilutionMotor1.MoveToRelative(setting.M1);
                    }).Start();

                    if (absolute)
                        DilutionMotor2.MoveTo(setting.M2);
                    else
                        DilutionMotor2.MoveToRelative(setting.M2);
                }
                else
                {
                    new Task(async () =>
                    {
                        
                        await Task.Delay(StageDelay);
                        if (drive != _driveCount)
                            return;
                        if (absolute)
                            DilutionMotor2.MoveTo(setting.M2);
                        else
                            DilutionMotor2.MoveToRelative(setting.M2);
                    }).Start();

                    if (absolute)
                        DilutionMotor1.MoveTo(setting.M1);
                    else
                        DilutionMotor1.MoveToRelative(setting.M1);
                }
            }
            else
            {
                
                // Without deferral, motor 1 and then motor 2 receive their targets straight away.
                if (absolute)
                {
                    DilutionMotor1.MoveTo(setting.M1);
                    DilutionMotor2.MoveTo(setting.M2);
                }
                else
                {
                    DilutionMotor1.MoveToRelative(setting.M1);
                    DilutionMotor2.MoveToRelative(setting.M2);
                }
            }

            // This runs on every DriveTo, so moving away from step 29 switches the valve back off.
            if (!string.IsNullOrEmpty(Stage29Valve) && Outputs.GetOutputByName(Stage29Valve, out var outputIndex))
            {
                Outputs.SetOutput(outputIndex, setting.ID == 29);
            }
        }

        /// <summary>
        /// True when the constructor found an output named "PWM".
        /// </summary>
        public bool HasPWMSupport
        {
            get { return PWMWired >= 0; }
        }

        /// <summary>
        /// Carries the PWM value that DriveTo has just written to the output.
        /// </summary>
        public event EventHandler<int> LastSetPWM;

       
        /// <summary>
        /// Clears all three collections first, so nothing from an earlier load survives.
        /// Calibration IDs that are absent from KnownDilutionSettings are skipped with an error.
        /// </summary>
        public void FromRealData(Dictionary<int, SingleCalibration> calibSet,
            Dictionary<string, IEnumerable<PerMethodSingleCalibration>>
                perMethodSets = null)
        {
            SingleMaskSet.Clear();
            DualMaskSet.Clear();
            PerMethodSets.Clear();

            foreach (var dilutionId in calibSet.Keys)
            {
                if (KnownDilutionSettings.FirstOrDefault(x => x.ID == dilutionId) == null)
                {
                    Logger.Error("setting calibration values, unknown dilution id requested");
                    continue;
                }

                // A negative Value1 means no single-mask value for this ID. A null PWM becomes 0.
                // The stored ID is taken from the calibration entry, not from the dictionary key.
                if (calibSet[dilutionId].Value1 >= 0)
                {
                    SingleMaskSet[dilutionId] = new DilutionSetting
                    {
                        ID = calibSet[dilutionId].ID, Value = calibSet[dilutionId].Value1,
                        PWMValue = calibSet[dilutionId].PWMOneMask ?? 0
                    };
                }

                if (calibSet[dilutionId].Value2 >= 0)
                {
                    DualMaskSet[dilutionId] = new DilutionSetting
                    {
                        ID = calibSet[dilutionId].ID, Value = calibSet[dilutionId].Value2,
                        PWMValue = calibSet[dilutionId].PWMTwoMask ?? 0
                    };
                }
            }

            // A calibrated ID 0 is kept only when both sets have one. Otherwise both get one
            // shared blank with PWMBlank. For example, if ID 0 appears only in Value1,
            // SingleMaskSet[0] is replaced by the blank.
            if (SingleMaskSet.ContainsKey(0) && DualMaskSet.ContainsKey(0))
                Logger.Info(
                    $"setting calibration values, ID 0 already present, using PWM {SingleMaskSet[0].PWMValue} {DualMaskSet[0].PWMValue}");
            else
                SingleMaskSet[0] = DualMaskSet[0] = new DilutionSetting { Value = 0, PWMValue = PWMBlank, ID = 0 };

            foreach (var k in SingleMaskSet)
            {
                Logger.Debug($"SingleMask: ID={k.Key} -> V={k.Value.Value},PWM={k.Value.PWMValue}");
            }

            foreach (var k in DualMaskSet)
            {
                Logger.Debug($"DualMask: ID={k.Key} -> V={k.Value.Value},PWM={k.Value.PWMValue}");
            }

            // After a load, Dilutions reflects the single-mask calibration until SwitchSet is
            // called with other arguments.
            SwitchSet(1);

            if (perMethodSets != null)
            {
                foreach (var methodSet in perMethodSets)
                {
                    Dictionary<int, DilutionSetting> newset = new Dictionary<int, DilutionSetting>();
                    foreach (var pmsc in methodSet.Value)
                    {
                        // A later entry with the same ID overwrites an earlier one, and a null PWM
                        // becomes 0. These IDs are not checked against KnownDilutionSettings here;
                        // SwitchSet later drops any that are unknown.
                        newset[pmsc.ID] = new DilutionSetting
                            { ID = pmsc.ID, Value = pmsc.Value, PWMValue = pmsc.PWM ?? 0 };
                    }

                    PerMethodSets.Add(methodSet.Key, newset);
                    // The dictionary was added by reference just above, so this blank still lands
                    // in the stored set. It replaces any ID 0 from the method data with PWMBlank.
                    newset[0] = new DilutionSetting {Value = 0, PWMValue = PWMBlank, ID = 0};
                    Logger.Info(
                        $"adding special calibration for method {methodSet.Key} with {newset.Count} steps. (including artificial blank)");
                }
            }
        }

        /// <summary>
        /// A method name takes precedence over maskCount. Without a name, 1 selects single-mask and any
        /// other number selects dual-mask. An unknown method name throws ArgumentException.
        /// </summary>
        public void SwitchSet(int maskCount, string methodSpecificSetName = null)
        {
            Logger.Info(
                $"Switching dilution set to {maskCount}, requested special method is {methodSpecificSetName}");

            Dictionary<int, DilutionSetting> calibSet = null;

            if (string.IsNullOrEmpty(methodSpecificSetName))
            {
                // Any maskCount other than 1, such as 0, 2 or 3, selects DualMaskSet.
                calibSet = maskCount == 1 ? SingleMaskSet : DualMaskSet;
            }
            else
            {
                if (!PerMethodSets.ContainsKey(methodSpecificSetName))
                {
                    throw new ArgumentException("Requested calibration set not present for method " +
                                                methodSpecificSetName);
                }

                calibSet = PerMethodSets[methodSpecificSetName];
            }


            // Keeps the order of KnownDilutionSettings and mutates each kept object's Value and
            // PWMValue in place. Objects whose ID is absent from the set leave Dilutions but keep
            // their previous values.
            Dilutions = new List<DilutionSetting>(KnownDilutionSettings.Where(x => calibSet.ContainsKey(x.ID)).Select(x =>
            {
                x.Value = calibSet[x.ID].Value;
                x.PWMValue = calibSet[x.ID].PWMValue;
                return x;
            }));

            foreach (var d in Dilutions)
            {
                Logger.Debug($"{d.Detail} v={d}");
            }

            // Sent in addition to the "Dilutions" notification that the setter already raised.
            NotifyPropertyChanged("Dilutions.Count");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A single static logger named "DilutionSystem" is shared by every instance.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("DilutionSystem");
    }
}
