/*
 * Drives a hardware calibration tool. It keeps an editable, ordered list of dilution steps, each
 * with PWM values for one-mask and two-mask use. Toggle properties switch named device outputs,
 * one command moves the device to the selected step, and another runs a looping calibration script
 * over the list. Calibration data goes to and from JSON: export writes the device serial, expiry
 * date, pressures and the steps, and import merges values back into the existing steps by ID.
 * While a run is active the Running flag disables import, export and reset, and the script's step
 * reports move the list selection.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvoControl.Dialogs.Internal;
using EvoControl.Measurement.Scripting;
using Microsoft.Win32;
using Newtonsoft.Json;
using Olfactometer.Base;
using Olfactometer.Motors;
using Serilog;

namespace EvoControl.ViewModels.HardwareTest;

public partial class CalibrationToolViewModel : ObservableObject
{
    /// <summary>
    /// Device is marked required and this constructor has no SetsRequiredMembers, so callers must
    /// still set Device in an object initializer, which runs after this assignment.
    /// </summary>
    public CalibrationToolViewModel(Device device)
    {
        Device = device;
    }

    public required Device Device { get; init; }

    [ObservableProperty] private ObservableCollection<DilutionSettingWithPWM> stepList = [];

    [ObservableProperty] private DilutionSettingWithPWM? currentItem;

    [ObservableProperty] private int selectedIndex;

    [ObservableProperty] private int loops = 5;

    [ObservableProperty] private Olfactometer.Motors.DilutionSetting? currentItemAvailable;

    [ObservableProperty] private string scriptMessage = string.Empty;
    [ObservableProperty] private int timePerStep = 15;

    /// <summary>
    /// Defaults to one year after the view model is created; import overwrites it and export writes
    /// it out.
    /// </summary>
    [ObservableProperty] private DateTime? validTo = DateTime.Now + TimeSpan.FromDays(365);

    /// <summary>
    /// Stays -1 until an import sets it, rounded to three decimals; export writes the value as it
    /// stands.
    /// </summary>
    [ObservableProperty] private double singleMaskPressure = -1;
    [ObservableProperty] private double dualMaskPressure = -1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotRunning))]
    [NotifyCanExecuteChangedFor(nameof(ImportCalibrationFromFileCommand), nameof(ExportCalibrationToFileCommand), nameof(ResetToDefaultCommand))]
    private bool running;

    public bool NotRunning => !Running;

    [ObservableProperty] private bool mainValveState;

    /// <summary>
    /// The output is looked up by name on each change; if the device has no output with that name,
    /// only the property changes.
    /// </summary>
    partial void OnMainValveStateChanged(bool value)
    {
        if (Device.Outputs.GetOutputByName("MainValve", out var id))
        {
            Device.Outputs.SetOutput(id, value);
        }
    }

    [ObservableProperty] private bool extraValveState;

    partial void OnExtraValveStateChanged(bool value)
    {
        if (Device.Outputs.GetOutputByName("ExtraValve", out var id))
        {
            Device.Outputs.SetOutput(id, value);
        }
    }

    [ObservableProperty] private bool pwmValveState;

    partial void OnPwmValveStateChanged(bool value)
    {
        if (Device.Outputs.GetOutputByName("PWM", out var id))
        {
            Device.Outputs.SetOutput(id, value);
        }
    }

    [RelayCommand(CanExecute = nameof(NotRunning))]
    private void ImportCalibrationFromFile()
    {
        var openFileDialog = new OpenFileDialog
        {
            DefaultExt = "*.json",
            Filter = "Json (.json)|*.json|Alle|*.*"
        };
        if (openFileDialog.ShowDialog() != true)
        {
            return;
        }

        CalibrationSetHelper? deserialized;
        try
        {
            var stringContent = File.ReadAllText(openFileDialog.FileName);

            deserialized = JsonConvert.DeserializeObject<CalibrationSetHelper>(stringContent);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A file that cannot be read or parsed changes nothing; the reason is shown.
            MessageBox.Show(ex.Message, Properties.Resources.ErrorNoun, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The deserializer can return null, for example for a file holding JSON null; in that case
        // nothing changes, not even ValidTo.
        if (deserialized == null)
        {
            return;
        }

        ValidTo = deserialized.ValidTo;
        // Only steps already in the list are updated, matched by DilutionSetting.ID. File entries
        // with no matching step are ignored, and unmatched steps stay as they were. A missing PWM
        // value becomes 0 through GetValueOrDefault. The steps are changed in place, and a new
        // collection is then assigned so that bindings see the replacement.
        StepList = new ObservableCollection<DilutionSettingWithPWM>(StepList.Select(step =>
        {
            var element = deserialized.CalibrationSet.FirstOrDefault(calibration => calibration.Id == step.DilutionSetting.ID);

            if (element == null)
            {
                return step;
            }

            step.PWMOneMask = element.PWMOneMask.GetValueOrDefault();
            step.PWMTwoMask = element.PWMTwoMask.GetValueOrDefault();
            step.Value1 = element.Value1;
            step.Value2 = element.Value2;
            return step;
        }).ToList());

        DualMaskPressure = Math.Round(deserialized.DualMaskPressure, 3);
        SingleMaskPressure = Math.Round(deserialized.SingleMaskPressure, 3);
    }


    [RelayCommand(CanExecute = nameof(NotRunning))]
    private void ExportCalibrationToFile()
    {
        // export the calibration to a json file
        var export = new CalibrationSetHelper()
        {
            ValidTo = ValidTo,
            Serial = Device.MetaData.Serial,
            SingleMaskPressure = SingleMaskPressure,
            DualMaskPressure = DualMaskPressure,
        };

        // Steps whose dilution ID is 0 are left out of the file, so a later import never restores
        // values for them.
        foreach (var step in StepList.Where(x => x.DilutionSetting.ID != 0))
        {
            export.CalibrationSet.Add(new Olfactometer.Data.SingleCalibration()
            {
                Id = step.DilutionSetting.ID,
                PWMOneMask = step.PWMOneMask,
                PWMTwoMask = step.PWMTwoMask,
                Value1 = step.Value1,
                Value2 = step.Value2
            });
        }

        // The JSON is built before the save dialog opens; if the dialog is cancelled, it is
        // discarded.
        var json = JsonConvert.SerializeObject(export);

        var saveFileDialog = new SaveFileDialog()
        {
            DefaultExt = "*.json",
            Filter = "Json (.json)|*.json|Alle|*.*"
        };
        if (saveFileDialog.ShowDialog() == true)
        {
            File.WriteAllText(saveFileDialog.FileName, json);
        }
    }

    [RelayCommand]
    private void DriveToSelectedStep()
    {
        if (CurrentItem is not null)
        {
            // The two-mask PWM value is used when the extra valve is on, otherwise the one-mask
            // value. The value is written into the DilutionSetting object itself, which other
            // steps or lists may reference.
            CurrentItem.DilutionSetting.PWMValue = ExtraValveState ? CurrentItem.PWMTwoMask : CurrentItem.PWMOneMask;
            Device.DilutionSystem.SetDilution(CurrentItem.DilutionSetting, true);
        }
    }

    [RelayCommand]
    private void RemoveStep()
    {
        if (CurrentItem != null)
        {
            StepList.Remove(CurrentItem);
        }
    }

    [RelayCommand]
    private void InsertStep()
    {
        if (CurrentItemAvailable == null)
        {
            return;
        }

        if (CurrentItem != null)
        {
            // Inserting at SelectedIndex places the new step before the selected one; with no
            // selection the step is appended.
            StepList.Insert(SelectedIndex, new DilutionSettingWithPWM { DilutionSetting = CurrentItemAvailable });
        }
        else
        {
            StepList.Add(new DilutionSettingWithPWM { DilutionSetting = CurrentItemAvailable });
        }
    }

    [RelayCommand]
    private void MoveStepDown()
    {
        // The last step and invalid indices are left alone. For example, with 3 steps, index 1
        // moves to 2 and index 2 stays put.
        if (SelectedIndex >= 0 && SelectedIndex < StepList.Count - 1)
        {
            StepList.Move(SelectedIndex, Math.Min(SelectedIndex + 1, StepList.Count - 1));
        }
    }

    [RelayCommand]
    private void MoveStepUp()
    {
        // Index 0 or a negative index (no selection) leaves the list unchanged.
        if (SelectedIndex > 0)
        {
            StepList.Move(SelectedIndex, Math.Max(0, SelectedIndex - 1));
        }
    }

    [RelayCommand(CanExecute = nameof(NotRunning))]
    private void ResetToDefault()
    {
        // Rebuilds the list with one step per device dilution and no PWM values, then sets the
        // device to blank. Setting MainValveState opens the main valve through
        // OnMainValveStateChanged.
        StepList.Clear();
        foreach (var dilution in Device.DilutionSystem.Dilutions)
        {
            StepList.Add(new DilutionSettingWithPWM { DilutionSetting = dilution });
        }

        Device.DilutionSystem.SetToBlank(true);
        MainValveState = true;
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task StartCalibration(CancellationToken token)
    {
        // Guards against a second start while a run is active; Running is set inside the try so
        // that finally always clears it.
        if (Running)
        {
            return;
        }

        // The script gets a copy of the list, so reordering the list during a run does not change
        // the sequence, though the step objects are shared. UseExtraValve is fixed at start.
        var script = new CalibrationHelperScript
        {
            Olfactometer = Device,
            Loops = Loops,
            Name = "calibrationHelper",
            TimePerStep = TimePerStep,
            UseExtraValve = ExtraValveState,
            StepList = StepList.ToList()
        };

        script.HighlightCurrentStep += ScriptOnHighlightCurrentStep;
        script.EvoMessageEvent += (_, e) => ScriptMessage = e.Message;

        try
        {
            Running = true;
            // The generated cancel command cancels this token. TaskCanceledException ends the run
            // quietly; any other exception still passes through the finally block.
            await script.Run(token);
        }
        catch (TaskCanceledException)
        {
            // noop
        }
        finally
        {
            script.HighlightCurrentStep -= ScriptOnHighlightCurrentStep;
            // Clearing Running re-enables import, export and reset, and empties the status text.
            Running = false;
            ScriptMessage = string.Empty;
        }
    }

    private void ScriptOnHighlightCurrentStep(object? sender, int currentStep)
    {
        // Out-of-range indices are ignored, for example when the list has shrunk during the run.
        if (currentStep >= 0 && currentStep < StepList.Count)
        {
            SelectedIndex = currentStep;
        }
    }
}
