using System;

/// <summary>
/// Lifecycle stages of a prop as single bits, tested by PropActor.Included; a prop is in exactly
/// one stage, so a mask selects the stages it accepts. All short-circuits the test.
/// </summary>
[Flags]
public enum PropState
{
	None = 0,
	Preview = 1,
	Placed = 2,
	Started = 4,
	Completed = 8,
	StartedOrCompleted = Started | Completed,
	PlacedStartedOrCompleted = Placed | Started | Completed,
	All = Preview | Placed | Started | Completed
}
