/*
 * Data for one tip objective. Completed multiplies its completion condition scores; TipObjective
 * treats a result above zero as done, and TipsManager treats zero as not done.
 */
using System.Collections.Generic;

public class TipObjectiveDefinition : OctDatGlobal
{
    public Tip tip { get; private set; }

    public void SetTip(Tip tip)
    {
        this.tip = tip;
    }

    public string caption { get; private set; }
    public string details { get; private set; }
    public bool optional { get; private set; }
    public List<string> highlights { get; private set; }

    List<OctScriptCondition> completion = new List<OctScriptCondition>();

    public TipObjectiveDefinition(OctDatGlobalInitializer initializer)
        : base(initializer)
    {

    }

    /// <summary>
    /// Starts at 1 and skips null entries, so an empty list counts as complete; scores of 1 and 0
    /// give 0, and scores of 1 and 10 give 10.
    /// </summary>
    public float Completed(OctScriptContext context)
    {
        float score = 1f;

        foreach (OctScriptCondition condition in completion)
        {
            if (condition != null)
            {
                score *= condition.Score(context);
            }
        }

        return score;
    }
}
