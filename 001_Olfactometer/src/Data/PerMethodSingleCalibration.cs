/*
 * One entry of a method-specific calibration, holding a dilution ID, a value and an optional PWM
 * that DilutionSystem turns into 0 when missing.
 */
namespace Olfactometer.Data;

public class PerMethodSingleCalibration
{
	public int ID { get; set; }
	public double Value { get; set; }
	public int? PWM { get; set; }
	
	public override string ToString() => $"{nameof(PerMethodSingleCalibration)} Id={ID} Value={Value} PWM={PWM}";
}
