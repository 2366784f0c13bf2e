/// <summary>
/// Fills a UIWindowBehavior tooltip for research, given the Pawn doing the research.
/// </summary>
public interface IResearchTooltipProvider
{
	void PopulateResearchTooltip(UIWindowBehavior window, Pawn researcher);
}
