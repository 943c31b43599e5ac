/*
 * Links a motor position to the seats that present sample and reference, with optional extra seats
 * for each. Mappings built with the parameterless constructor are marked invalid, and the
 * selector's seat lookups skip them.
 */
namespace Olfactometer.Motors;

public class PanelMotorMapping : IEquatable<PanelMotorMapping>
{
	public int SampleAtSeat { get; set; }
	public List<int>? FurtherSampleSeats { get; set; }
	public int ReferenceAtSeat { get; set; }
	public List<int>? FurtherReferenceSeats { get; set; }
	/// <summary>
	/// Sample seats come first, then reference seats. Example: sample 0, further sample [2] and
	/// reference 1, with both flags set, give [0, 2, 1].
	/// </summary>
	public List<int> AllSeatsWithPresentationOfType(PresentationType presentationType)
	{
		var seats = new List<int>(4);
		
		if (presentationType.HasFlag(PresentationType.Sample))
		{
			seats.Add(SampleAtSeat);

			if (FurtherSampleSeats is { Count: > 0 })
				seats.AddRange(FurtherSampleSeats);
		}

		if (!presentationType.HasFlag(PresentationType.Reference)) return seats;

		seats.Add(ReferenceAtSeat);

		if (FurtherReferenceSeats is { Count: > 0 })
			seats.AddRange(FurtherReferenceSeats);

		return seats;
	}

	public int MotorPosition { get; set; }

	/// <summary>
	/// Seats 0 to 7 fold into pairs 0 to 3, and any other sample seat gives -1.
	/// </summary>
	public int ZeroBasedSeatPair
	{
		get
		{
			return SampleAtSeat switch
			{
				0 or 1 => 0,
				2 or 3 => 1,
				4 or 5 => 2,
				6 or 7 => 3,
				_ => -1
			};
		}
	}

	public bool Valid { get; set; }

	public PanelMotorMapping(
		int sample,
		int reference,
		int motor,
		List<int>? furtherSampleSeats = null,
		List<int>? furtherReferenceSeats = null)
	{
		SampleAtSeat = sample;
		ReferenceAtSeat = reference;
		MotorPosition = motor;
		FurtherSampleSeats = furtherSampleSeats;
		FurtherReferenceSeats = furtherReferenceSeats;
		Valid = true;
	}

	public PanelMotorMapping()
	{
		Valid = false;
	}

	/// <summary>
	/// Swaps sample and reference and advances the motor position by half the segments. Example:
	/// 200 segments at position 150 give 50. Extra seats are not carried over.
	/// </summary>
	public PanelMotorMapping Inverted(int segments)
	{
		int steps = segments / 2;

		return new PanelMotorMapping(ReferenceAtSeat, SampleAtSeat, (MotorPosition + steps) % segments);
	}

	public override string ToString() => $"sample {SampleAtSeat} reference {ReferenceAtSeat} motor {MotorPosition}";

	/// <summary>
	/// Compares only the motor position and the two main seats.
	/// </summary>
	public bool Equals(PanelMotorMapping? other)
	{
		return other != null
			&& other.MotorPosition == MotorPosition
			&& other.SampleAtSeat == SampleAtSeat
			&& other.ReferenceAtSeat == ReferenceAtSeat;
	}
}
