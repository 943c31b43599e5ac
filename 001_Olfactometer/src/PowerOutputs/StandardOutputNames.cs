/*
 * String constants naming valve, heating, PWM and pressure channels, so code refers to them by one
 * shared spelling.
 */
namespace Olfactometer.PowerOutputs;

public static class StandardOutputNames
{
    public const string MainValve = "MainValve";
    public const string ExtraValve = "ExtraValve";
    public const string FlushValve = "FlushValve";
    public const string Heating = "Heating";
    
    public const string PWM = "PWM";
    public const string Pressure = "Pressure";
}
