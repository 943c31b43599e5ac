/*
 * Tracks which panel mapping a stepper motor currently sits at, and moves the motor to the mapping
 * for a requested seat. Move calls command the motor without touching PanelIndex. The index
 * changes only when the motor reports a successful move through AdjustExternal, which then raises
 * PanelIndexChanged. Seat lookups consider only valid mappings.
 */
using System.Diagnostics.CodeAnalysis;
using Olfactometer.Data;
using Serilog;

namespace Olfactometer.Motors;

/// <summary>
/// Base class for matching panel port that is present on the device
/// A panel port select always is a stepper motor on the device with extra features just like us stepper motors
/// </summary>
public abstract class PanelSelectBase
{
	protected static readonly ILogger Logger = Log.ForContext<PanelSelectBase>();
	
	public abstract void Setup(DeviceRecord deviceRecord);
	private IStepperMotor   PanelMotor     { get; }
	/// <summary>
	/// An index into PanelMotorMappings that starts at 0 and is set only from motor feedback.
	/// </summary>
	private int             PanelIndex     { get; set; }
	
	protected readonly List<PanelMotorMapping> PanelMotorMappings = [];

	public event EventHandler<PanelIndexChangedEventArgs>? PanelIndexChanged;
	private readonly Random _rng = new();

	protected virtual void OnPanelIndexChanged(PanelIndexChangedEventArgs e)
	{
		PanelIndexChanged?.Invoke(this, e);
	}
	
	protected PanelSelectBase(IStepperMotor panelMotor)
	{
		PanelMotor = panelMotor;
		// Only successful moves are mapped back to an index, and other statuses leave the index as
		// it was.
		PanelMotor.MotorStatusChanged += (_, e) =>
		{
			if (e.Status == MotorStatus.Success) 
				AdjustExternal(e.Step);
		};
	}

	/// <summary>
	/// Picks uniformly among valid mappings. With none, Next returns 0 and the list access throws.
	/// </summary>
	public PanelMotorMapping GetRandomMapping()
	{
		var validMotorMaps = PanelMotorMappings.Where(pmp => pmp.Valid).ToList();
		int choose = _rng.Next(0, validMotorMaps.Count);
		
		return validMotorMaps[choose];
	}
	
	/// <summary>
	/// Matches main or extra sample seats, and the first valid match wins. Reference seats are not
	/// checked.
	/// </summary>
	public PanelMotorMapping? GetMappingForSeat(int seat)
	{
		return PanelMotorMappings.FirstOrDefault(pmp => pmp.Valid && (pmp.SampleAtSeat == seat || (pmp.FurtherSampleSeats?.Contains(seat) ?? false)));
	}
	
	/// <summary>
	/// moveReference decides whether the seat is matched against sample or reference seats. The
	/// result is the requested target, not where the motor has arrived. It is null, with an error
	/// logged, when no valid mapping lists the seat.
	/// </summary>
	public PanelMotorMapping? MoveTo(int seat, bool moveReference = false)
	{
		if (PanelMotorMappings == null)
		{
			Logger.Warning("PanelMotorMapping is null!");
			return null;
		}
	
		PanelMotorMapping? sampleMap = PanelMotorMappings.FirstOrDefault(pmp => pmp.Valid && (pmp.SampleAtSeat == seat || (pmp.FurtherSampleSeats?.Contains(seat) ?? false)));
		PanelMotorMapping? referenceMap = PanelMotorMappings.FirstOrDefault(pmp => pmp.Valid && (pmp.ReferenceAtSeat == seat || (pmp.FurtherReferenceSeats?.Contains(seat) ?? false)));

		PanelMotorMapping? mapChoice = moveReference ? referenceMap : sampleMap;

		if (mapChoice is Motors.PanelMotorMapping pm)
		{
			PanelMotor.MoveTo(pm.MotorPosition);
		}
		else
		{
			Logger.Error("no panel select mapping for seat {Seat}", seat);
		}
		
		return mapChoice;
	}

	public PanelMotorMapping? MoveRandom()
	{
		// Draws from every mapping, valid or not, then moves to the first valid mapping that lists
		// the drawn mapping's sample seat.
		int index = _rng.Next(0, PanelMotorMappings.Count);

		return MoveTo(PanelMotorMappings[index].SampleAtSeat);
	}

	/// <summary>
	/// Clockwise steps the list index up and anything else steps it down, wrapping both ways. With 6
	/// mappings, index 0 stepping down gives -1, which becomes 5. An empty list divides by zero.
	/// </summary>
	public PanelMotorMapping PeekNext(MovementDirection dir)
	{
		int dirnum = (dir == MovementDirection.Clockwise) ? 1 : -1;
		
		int index = (PanelIndex + dirnum) % PanelMotorMappings.Count;
		
		if (index < 0)
			index += PanelMotorMappings.Count;
		
		return PanelMotorMappings[index];
	}
	
	public PanelMotorMapping MoveReferenceTo(int seat)
	{
		return MoveTo(seat, true);
	}

	/// <summary>
	/// Hands the mapping list and the current index to the motor. PanelIndex itself changes only
	/// when feedback arrives.
	/// </summary>
	public PanelMotorMapping MoveBy(MovementDirection dir) => PanelMotor.MoveNext(dir, PanelMotorMappings!, PanelIndex);

	[SuppressMessage("ReSharper", "SuggestBaseTypeForParameter")]
	protected void AdjustExternal(int step)
	{
		// Reads the old mapping at the current index, so an empty list throws here.
		PanelMotorMapping oldMap = PanelMotorMappings[PanelIndex];
		
		// The first mapping at this motor position wins, whether valid or not.
		PanelMotorMapping? newMap = PanelMotorMappings.FirstOrDefault(m => m.MotorPosition == step);

		if (newMap == null)
		{
			// anycase event
			Logger.Warning("no unique matching panel mapping for motor pos {Step}", step);
			// With no match, PanelIndex stays where it was, and listeners get an invalid
			// placeholder that carries just the step.
			OnPanelIndexChanged(new PanelIndexChangedEventArgs(new PanelMotorMapping() {MotorPosition = step}, oldMap));
			return;
		}
			
		PanelIndex = PanelMotorMappings.IndexOf(newMap);
		
		if (PanelIndex == -1)
			Logger.Error("Invalid panel index requested {PanelMotorMapping}", newMap);
			
		Logger.Information("Adjusting panel index due to motor feedback {PanelMotorMapping}",
			newMap);
		OnPanelIndexChanged(new PanelIndexChangedEventArgs(newMap, oldMap));
	}

	
}
