/// <summary>
/// Pairs a Job with the Character assigned as its jobber, with no other state.
/// </summary>
public struct ChooseRulerJob
{
	public Job job;

	public Character jobber;
}
