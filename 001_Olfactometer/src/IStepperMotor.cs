using System;
using System.Collections.Generic;

namespace Olfactometer
{
	/// <summary>
	/// Byte-backed so the type fits in one byte; Dilution1 = 0, so Dilution2 = 1 and Panel = 2.
	/// </summary>
	public enum MotorType : byte
	{
		Dilution1 = 0,
		Dilution2,
		Panel

	}

	/// <summary>
	/// Stepper motor that takes commands and reports state, position and completion events.
	/// </summary>
	public interface IStepperMotor : IActor, IDeviceStateSupplier
	{

	
		int PositionSteps { get; }

		bool EnableEncoder { get; set; }

		/// <summary>
		/// A separate count from PositionSteps, given in microsteps.
		/// </summary>
		int PositionMicroSteps { get; }

		MotorType Type { get; set; }

		/// <summary>
		/// the number of steps per full revolution
		/// </summary>
		int Resolution { get; }

		/// <summary>
		/// if the motor is doing only a fraction, this will reflect the roto-modulo
		/// </summary>
		int StepModulo { get; }

		/// <summary>
		/// maps panel inded to motor index 
		/// </summary>
		List<int> StepMap { get; set; }

		/// <summary>
		/// Read-only, so it can only be set by the implementation.
		/// </summary>
		bool InvertFlow { get;}

		/// <summary>
		/// move to the specified absolute step
		/// </summary>
		/// <param name="step"></param>
		void MoveTo(int step);

		/// <summary>
		/// move to the specified relative to current step
		/// this is necessary if we dilute offline (faster ;))
		/// </summary>
		/// <param name="step"></param>
		void MoveToRelative(int step);

		/// <summary>
		/// moves to the next mapped panel position depending on the index mapping and required nose mask
		/// </summary>
		/// <param name="mappings"></param>
		/// <param name="panelIndex">step 0...9 for 10 panels</param>
		PanelMotorMapping MoveNext(MovementDirection dir, IList<PanelMotorMapping> mappings, int panelIndex);

		/// <summary>
		/// actively syncs the driver to the current <see cref="PositionSteps"/> if it was altered by the motor remote
		/// </summary>
		void SyncToHardware();

		/// <summary>
		/// indicates that process finished
		/// </summary>
		event EventHandler<MotorStatusEventArgs> MotorStatusChanged;

	}
}
