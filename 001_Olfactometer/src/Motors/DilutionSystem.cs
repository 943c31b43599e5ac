/*
 * Drives two stepper motors to calibrated dilution positions, and sets a PWM output and an
 * optional valve alongside. FromRealData turns loaded calibration into single-mask, dual-mask and
 * per-method tables and then calls SwitchSet. SwitchSet copies the chosen table's values into the
 * shared KnownDilutionSettings objects and keeps those that have a calibration as Dilutions.
 * SetDilution and SetToBlank look only in Dilutions, so nothing can be driven before a set has
 * been switched in. DriveTo writes PWM, moves both motors (optionally with one stage delayed) and
 * sets the stage-29 valve.
 */
using System.Diagnostics.CodeAnalysis;
using Olfactometer.Data;
using Olfactometer.Evo;
using Serilog;

namespace Olfactometer.Motors;

public class DilutionSystem
{
	private static readonly ILogger Logger = Log.ForContext<DilutionSystem>();

	/// <summary>
	/// Stays -1 when no output named PWM exists, which disables every PWM write and makes
	/// HasPWMSupport false.
	/// </summary>
	private int PWMWired { get; } = -1;
	/// <summary>
	/// Null until SwitchSet first runs, and each switch replaces the whole list.
	/// </summary>
	public List<DilutionSetting> Dilutions { get; private set; }
	/// <summary>
	/// The full list given to the constructor. SwitchSet writes Value and PWMValue onto these
	/// elements in place, so every holder of the objects sees the active set's values.
	/// </summary>
	public List<DilutionSetting> KnownDilutionSettings { get; }
	private IStepperMotor DilutionMotor1 { get; }
	private IStepperMotor DilutionMotor2 { get; }
	private EvoOutputAggregate Outputs { get; set; }

	public int PWMBlank { get; set; }
	
	public int StageDelay { get; set; }

	/// <summary>
	/// Counts the DriveTo calls, so a delayed stage sees whether a later dilution came after it.
	/// </summary>
	private int _driveCount;
	
	/// <summary>
	/// All three tables are keyed by dilution ID, and each FromRealData call clears and refills
	/// them.
	/// </summary>
	public readonly Dictionary<int, DilutionSetting> SingleMaskSet = new();
	public readonly Dictionary<int, DilutionSetting> DualMaskSet = new();
	public readonly Dictionary<string, Dictionary<int, DilutionSetting>> PerMethodSets = new();

    /// <summary>
    /// True only for a loaded method set with entries. Sets built by FromRealData always hold at
    /// least the inserted blank.
    /// </summary>
    public bool HasSetForMethod(string specialCalibrationName) =>
	    PerMethodSets.TryGetValue(specialCalibrationName, out Dictionary<int, DilutionSetting>? set) && set.Count > 0;
    

    /// <summary>
    /// Looks up the output named PWM once. Without it the system still drives the motors but never
    /// writes PWM.
    /// </summary>
    public DilutionSystem(
		List<DilutionSetting> dilutions, 
		IStepperMotor dm1, 
		IStepperMotor dm2, 
		EvoOutputAggregate outputs)
    {
        KnownDilutionSettings = dilutions;
        DilutionMotor1 = dm1;
        DilutionMotor2 = dm2;
        Outputs = outputs;
        
        if (Outputs.GetOutputByName("PWM", out int pwm))
        {
            PWMWired = pwm;
				
            Logger.Information("Dilution System with PWM-Out {PWMWired}", PWMWired);
            return;
        }
		  
        Logger.Information("No outputs provided. (No PWM Support)");
    }
    
    public string? Stage29Valve { get; set; }


    /// <summary>
    /// Takes the first entry with this ID in the active Dilutions. An unknown ID, or no set
    /// switched in yet, only logs an error.
    /// </summary>
    public void SetDilution(int dilutionId, bool absolute = true)
    {
        DilutionSetting? dilutionSetting = Dilutions?.FirstOrDefault(d => d.ID == dilutionId);
        if (dilutionSetting != null)
        {
				DriveTo(dilutionSetting, absolute);
            return;
        }

        Logger.Error("Unknown dilution requested {DilutionId}", dilutionId);
    }

    /// <summary>
    /// Accepts the setting only if List.Contains finds it in the active Dilutions. With absolute
    /// false, M1 and M2 go to the relative move calls.
    /// </summary>
    public void SetDilution(DilutionSetting dilutionSetting, bool absolute = true)
    {
        if (Dilutions?.Contains(dilutionSetting) == true)
        {
            DriveTo(dilutionSetting, absolute);
            return;
        }
		  
        Logger.Error("Unknown dilution requested {DilutionSetting}", dilutionSetting);
    }

    /// <summary>
    /// Drives dilution ID 0, which FromRealData puts into every calibration table, as long as
    /// KnownDilutionSettings holds an entry with ID 0.
    /// </summary>
    public void SetToBlank(bool absolute = true)
    {
		  SetDilution(0, absolute);
    }

	 
    private void DriveTo(DilutionSetting setting, bool absolute)
    {
	    Logger.Information(
		    $"Setting dilution {setting.Detail}, with Delay {StageDelay}," +
			 $" M1-Delay {setting.DelayFirstStage}, M2-Delay {setting.DelaySecondStage}");
	    // Each call takes a new sequence number. After waiting, a delayed stage compares it with
	    // _driveCount and drops its move if any DriveTo came later.
	    int drive = ++_driveCount;
	    
	    // A negative PWMValue skips both the PWM write and the LastSetPWM event.
	    if (setting.PWMValue >= 0 && PWMWired >= 0)
	    {
		     Outputs!.SetPWM(PWMWired, setting.PWMValue);
			  LastSetPWM?.Invoke(this, setting.PWMValue);

		     Logger.Information("DilutionSystem: adjust pwm to {SettingPWMValue}", setting.PWMValue);
	    }
	    
	    bool stagesDelayed = false;
	    
	    // we have delay settings
	    if (setting.DelayFirstStage || setting.DelaySecondStage)
	    {
		    // stage delay property has effect only now and delays stage further than others
		    if (StageDelay > 0)
		    {
			    Logger.Debug("Delaying Stage One: {SettingDelayFirstStage} Two: {SettingDelaySecondStage} by {StageDelay}", setting.DelayFirstStage,
				    setting.DelaySecondStage, StageDelay);

			    // When both flags are set, only motor 1 waits. Example: StageDelay 500 with
			    // DelayFirstStage moves M2 at once and M1 about 500 ms later, unless another
			    // dilution is set in between.
			    if (setting.DelayFirstStage)
			    {
				    // The delayed move is started and not awaited, so DriveTo returns before the
				    // delayed motor moves. A dilution set meanwhile drops the delayed move.
				    new Task(async () => {
					    await Task.Delay(StageDelay);
					    if (drive != _driveCount)
						    return;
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
				    // Here only DelaySecondStage is set, so motor 2 is the delayed stage and motor
				    // 1 moves at once.
				    new Task(async () => {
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
			    
			    // Marks both motors as already commanded, so the undelayed block below does not
			    // move them a second time.
			    stagesDelayed = true;
		    }
	    }
	    
	    // Reached when no delay flag is set, or when flags are set but StageDelay is 0 or less. In
	    // that case M1 is commanded before M2 with no wait.
	    if (!stagesDelayed)
	    {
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
	    
	    // The valve output is looked up by name on every drive and set true only for dilution ID
	    // 29, so any other dilution switches it off. An unknown name leaves the outputs untouched.
	    if (!string.IsNullOrEmpty(Stage29Valve) && Outputs.GetOutputByName(Stage29Valve, out int output))
	    {
		    Outputs!.SetOutput(output, setting.ID == 29);
	    }
    }

	 
	 public bool HasPWMSupport => PWMWired >= 0;
	 
    
    /// <summary>
    /// Raised with the PWM value after each PWM write from DriveTo.
    /// </summary>
    public event EventHandler<int>? LastSetPWM;

    /// <summary>
    /// Rebuilds all tables from scratch. Example: entry 5 with Value1 0.2, Value2 -1 and PWMOneMask
    /// null goes into SingleMaskSet only, with PWMValue 0.
    /// </summary>
    public void FromRealData(Dictionary<int, SingleCalibration> calibrationSet, 
		 Dictionary<string, IEnumerable<PerMethodSingleCalibration>>? perMethodSets = null)
    {
	    SingleMaskSet.Clear();
	    DualMaskSet.Clear();
		 PerMethodSets.Clear();

		 foreach(int dilutionId in calibrationSet.Keys)
		 {
			 // skip unknown IDs in calibration.json
			 DilutionSetting? set = KnownDilutionSettings.FirstOrDefault(x => x.ID == dilutionId);

			 // SwitchSet only keeps IDs found in KnownDilutionSettings, so other IDs would never
			 // be used.
			 if (set == null)
			 {
				 Logger.Error("setting calibration values, unknown dilution id requested");
				 continue;
			 }

			 if (calibrationSet[dilutionId].Value1 >= 0)
			 {
				 // The stored ID comes from the entry's own Id, not from the dictionary key.
				 SingleMaskSet[dilutionId] = new DilutionSetting()
				 {
					 ID = calibrationSet[dilutionId].Id,
					 Value = calibrationSet[dilutionId].Value1,
					 PWMValue = calibrationSet[dilutionId].PWMOneMask ?? 0
				 };
			 }
			 
			 if (calibrationSet[dilutionId].Value2 >= 0)
			 {
				 DualMaskSet[dilutionId] = new DilutionSetting()
				 {
					 ID = calibrationSet[dilutionId].Id,
					 Value = calibrationSet[dilutionId].Value2,
					 PWMValue = calibrationSet[dilutionId].PWMTwoMask ?? 0
				 };
			 }
		 }

		 // ID 0 from calibration is kept only when both mask tables have it. Otherwise one blank
		 // object with value 0 and the current PWMBlank replaces ID 0 in both tables, so PWMBlank
		 // must be set before this call.
		 if (SingleMaskSet.TryGetValue(0, out DilutionSetting? singleZeroSet) && DualMaskSet.TryGetValue(0, out DilutionSetting? dualZeroSet))
		 {
			 Logger.Information("setting calibration values, ID 0 already present, using PWM {PWMValue} {I}", singleZeroSet.PWMValue, dualZeroSet.PWMValue);
		 }
		 else
		 {
			 var zero = new DilutionSetting
			 {
				 Value = 0,
				 PWMValue = PWMBlank,
				 ID = 0
			 };
			 
			 SingleMaskSet[0] = zero; DualMaskSet[0] = zero;
		 }

		 foreach (KeyValuePair<int, DilutionSetting> pair in SingleMaskSet)
		 {
			 Logger.Debug("SingleMask: ID={ItemKey} -> V={ValueValue},PWM={ValuePWMValue}", pair.Key, pair.Value.Value, pair.Value.PWMValue);
		 }
		 foreach (KeyValuePair<int, DilutionSetting> pair in DualMaskSet)
		 {
			 Logger.Debug("DualMask: ID={ItemKey} -> V={ValueValue},PWM={ValuePWMValue}", pair.Key, pair.Value.Value, pair.Value.PWMValue);
		 }
		 
		 // Always leaves the single-mask table active. Getting dual mask or a method set needs a
		 // later SwitchSet call.
		 SwitchSet(1);

		 if (perMethodSets != null)
		 {
			 foreach (KeyValuePair<string, IEnumerable<PerMethodSingleCalibration>> methodSet in perMethodSets)
			 {
				 Dictionary<int, DilutionSetting> newSet = [];

				 foreach (PerMethodSingleCalibration calset in methodSet.Value)
				 {
					 // A repeated ID in the method data overwrites the earlier entry.
					 newSet[calset.ID] = new DilutionSetting()
					 {
						 ID = calset.ID,
						 Value = calset.Value,
						 PWMValue = calset.PWM ?? 0
					 };
				 }
				 
				 // The dictionary is stored before the blank is added, and the blank still appears
				 // because the same instance is shared. An ID 0 from the method data is replaced
				 // by the blank.
				 PerMethodSets.Add(methodSet.Key, newSet);

				 // there is no blanking for per method settings, always insert blank here
				 newSet[0] = new DilutionSetting()
				 {
					 Value = 0,
					 PWMValue = PWMBlank,
					 ID = 0
				 };
					 
				 Logger.Information("adding special calibration for method {MethodSetKey} with {NewSetCount} steps. (including artificial blank)", methodSet.Key, newSet.Count);
			 }
		 }

    }

    /// <summary>
    /// maskCount 1 selects the single-mask set and any other number the dual-mask set. A method name
    /// overrides maskCount and throws ArgumentException if no such set was loaded.
    /// </summary>
    public void SwitchSet(int maskCount, string? methodSpecificSetName = null)
    {
	    Logger.Information("Switching dilution set to {MaskCount}, requested special method is {MethodSpecificSetName}", maskCount, methodSpecificSetName);
	        
		 Dictionary<int, DilutionSetting> calibrationSet;

		 // if we have a specific set, switch to that
		 if (string.IsNullOrEmpty(methodSpecificSetName))
		 {
			 calibrationSet = (maskCount == 1 ? SingleMaskSet : DualMaskSet);
		 }
		 else
		 {
			 if (!PerMethodSets.TryGetValue(methodSpecificSetName, out Dictionary<int, DilutionSetting>? perMethodSet))
				 throw new ArgumentException("Requested calibration set not present for method " + methodSpecificSetName);

			 calibrationSet = perMethodSet;
		 }

		 // Keeps the order of KnownDilutionSettings and drops entries missing from the chosen
		 // table. Example: known IDs 0, 1 and 2 with a table holding 0 and 2 give Dilutions [0,
		 // 2], and these are the original objects carrying the table's values.
		 Dilutions = new(KnownDilutionSettings!.Where(x => calibrationSet.ContainsKey(x.ID))
			 .Select(x =>
			 {
				 x.Value = calibrationSet[x.ID].Value;
				 x.PWMValue = calibrationSet[x.ID].PWMValue;
				 
				 return x;
			 }));

		 foreach (DilutionSetting item in Dilutions)
		 {
			 Logger.Debug("{ItemDetail} v={DilutionSetting}", item.Detail, item);
		 }
    }


}
