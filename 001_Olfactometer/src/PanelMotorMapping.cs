/*
 * Records which panel seats carry the sample and the reference at one motor position, with
 * optional extra seats for each role. A mapping can list its seats by presentation type, give its
 * seat pair, and build its mirrored mapping.
 */
using System;
using System.Collections.Generic;

namespace Olfactometer
{
  public class PanelMotorMapping : IEquatable<PanelMotorMapping>
  {
    public int SampleAtSeat { get; set; }
    public List<int> FurtherSampleSeats { get; set; }
    public int ReferenceAtSeat { get; set; }
    public List<int> FurtherReferenceSeats { get; set; }

    public List<int> AllSeatsWithPresentationOfType(PresentationType presentationType)
    {
      // Sample seats come first, then reference seats. For Sample and Reference with sample 2,
      // reference 3 and no extra seats, the result is [2, 3].
      var seats = new List<int>(4);

      if (presentationType.HasFlag(PresentationType.Sample))
      {
        seats.Add(SampleAtSeat);
        if (FurtherSampleSeats.IsNotEmpty())
          seats.AddRange(FurtherSampleSeats);
      }
      if (!presentationType.HasFlag(PresentationType.Reference))
        return seats;
      seats.Add(ReferenceAtSeat);
      if (FurtherReferenceSeats.IsNotEmpty())
        seats.AddRange(FurtherReferenceSeats);
      return seats;
    }

    public int MotorPosition { get; set; }

    public int ZeroBasedSeatPair
    {
      get
      {
        // Seats 0 to 7 map to seat / 2, so seat 5 gives 2. Any other seat gives -1.
        switch (SampleAtSeat)
        {
          case 0:
          case 1:
            return 0;
          case 2:
          case 3:
            return 1;
          case 4:
          case 5:
            return 2;
          case 6:
          case 7:
            return 3;
          default:
            return -1;
        }
      }
    }

    public bool Valid { get; set; }

    public PanelMotorMapping(int sample, int reference, int motor, List<int> furtherSampleSeats = null, List<int> furtherReferenceSeats = null)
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
    /// Swaps sample and reference and shifts the motor position by half of segs, modulo segs. With
    /// 8 segments, position 6 becomes (6 + 4) % 8 = 2. Extra seats are not carried over.
    /// </summary>
    public PanelMotorMapping Inverted(int segs)
    {
      var half = segs / 2;
      return new PanelMotorMapping(ReferenceAtSeat, SampleAtSeat, (MotorPosition + half) % segs);
    }

    public override string ToString()
    {
      return $"sample {SampleAtSeat} reference {ReferenceAtSeat} motor {MotorPosition}";
    }

    public bool Equals(PanelMotorMapping other)
    {
      // Equality ignores the extra seat lists and Valid.
      return other.MotorPosition == MotorPosition && other.SampleAtSeat == SampleAtSeat && other.ReferenceAtSeat == ReferenceAtSeat;
    }
  }

}
