using EvoControl.Measurement.Scripting;
using Olfactometer.Base;

namespace EvoControl.Dialogs
{
    /// <summary>
    /// The step decision of the custom quality method: the same choices as the paused forced
    /// choice method's.
    /// </summary>
    public class CustomHedIntMethodDialog(MeasurementScriptBase script, Device device) : PausedForcedChoiceDialog(script, device);
}
