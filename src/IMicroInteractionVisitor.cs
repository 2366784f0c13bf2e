/// <summary>
/// Visitor receiving a micro interaction's name, its issuing delegate and an optional crisis
/// string.
/// </summary>
public interface IMicroInteractionVisitor
{
	void VisitMicroInteraction(string name, CommandIssueMicroDelegate issue, string crisis = null);
}
