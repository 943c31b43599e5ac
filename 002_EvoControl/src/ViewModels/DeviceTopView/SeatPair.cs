namespace EvoControl.ViewModels.DeviceTopView;

/// <summary>
/// Two adjacent seats of the top view; the flags mark the ends of the row and a splitter after
/// the pair.
/// </summary>
public record SeatPair(SingleSeatViewModel First, SingleSeatViewModel Second, bool LeftEnd, bool RightEnd, bool Splitter);
