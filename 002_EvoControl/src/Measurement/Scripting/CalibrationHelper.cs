/*
 * Steps the diluter through a list of calibration settings for a set number of loops, holding each
 * for TimePerStep seconds with the panel motor parked at position 0. UseExtraValve picks which of
 * each entry's two PWM values is written into its setting before it is applied, and
 * HighlightCurrentStep plus the status message report the running index.
 */
using System;
using System.Collections.Generic;
using Olfactometer;
using Olfactometer.Motors;

namespace EvoControl.Measurement.Scripting;

public class DilutionSettingWithPWM
{
    public DilutionSetting DilutionSetting { get; set; }

    public int PWMOneMask { get; set; }
    public int PWMTwoMask { get; set; }

    public double Value1 { get; set; } = -1;
    
    public double Value2 { get; set; } = -1;
}

public class CalibrationHelperScript : DeviceScript
{
    public List<DilutionSettingWithPWM> StepList { get; set; }

    public bool UseExtraValve { get; set; }

    public int Loops { get; set; }

    public int TimePerStep { get; set; }

    public int PWMOut { get; set; }

    protected override bool TaskMethod()
    {
        // Looks up the PWM output's number by name and keeps it in PWMOut.
        Olfactometer.Outputs.GetOutputByName("PWM", out var output);
        PWMOut = output;

        Logger.Information(
            "CalibScript up: Loops={Loops}, Time={TimePerStep}, EV={UseExtraValve}",
            Loops,
            TimePerStep,
            UseExtraValve
        );
        Olfactometer.PanelStepper.MoveTo(0);
        // E.g. TimePerStep 30 gives a 30000 ms pause per setting.
        var stepMilliseconds = TimePerStep * 1000;
        for (var c = 0; c < Loops; c++)
        {
            for (var i = 0; i < StepList.Count; i++)
            {
                var entry = StepList[i];
                HighlightCurrentStep?.Invoke(this, i);
                if (UseExtraValve)
                {
                    // The chosen value is written into the entry's DilutionSetting itself, so the
                    // entry keeps it after the run.
                    entry.DilutionSetting.PWMValue = entry.PWMTwoMask;
                }
                else
                {
                    entry.DilutionSetting.PWMValue = entry.PWMOneMask;
                }

                Olfactometer.DilutionSystem.SetDilution(entry.DilutionSetting);
                // E.g. the second loop shows "2/" followed by the setting's detail, with the step
                // index as UserData.
                OnEvoMessageEvent(new EvoMessageEventArgs
                {
                    Message = $"{c + 1}/{entry.DilutionSetting.Detail}",
                    UserData = i
                });
                Pause(stepMilliseconds);
            }
        }

        return true;
    }

    public event EventHandler<int> HighlightCurrentStep;

    protected override bool CleanUpContinuation()
    {
        // Leaves the diluter at blank when the script ends.
        Olfactometer.DilutionSystem.SetToBlank();
        return true;
    }
}
