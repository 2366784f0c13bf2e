/*
 * Adds each visited micro interaction as a contextual interaction on the shared SelectionManager
 * for target, with no duplicate check.
 */
using Oct.Selection;
public class SelectionManagerContextualMicroInteractionVisitor : IMicroInteractionVisitor
{
	public Actor target;

	public void VisitMicroInteraction(string name, CommandIssueMicroDelegate issue, string crisis = null)
	{
		Manager<SelectionManager>.Instance.AddContextualInteraction(new MicroCommandContextualInteraction(target, name, issue, crisis));
	}
}
