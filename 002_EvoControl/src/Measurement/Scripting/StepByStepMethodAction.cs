namespace EvoControl.Measurement.Scripting;

/// <summary>
/// What the operator chose after one step of a step-by-step method.
/// </summary>
public enum StepByStepMethodAction
{
    Nothing,
    NextStep,
    RepeatStep,
    FinishRound,
    CancelMethod
}
