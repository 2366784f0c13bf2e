/// <summary>
/// Live counterpart of one TipObjectiveDefinition inside a Tip. The constructor creates a child
/// Objective under the tip's Objective, passing the caption and details through
/// InputManager.InsertKeys and applying the definition's highlights. It then evaluates completion
/// immediately through Update. Update marks the objective complete when the definition's product of
/// condition scores is above zero, and mirrors that onto the UI objective while one exists. Destroy
/// runs once and fades the UI objective out. PostLoad recreates the UI objective after a load
/// unless it was already destroyed, and it needs tip and definition set beforehand.
/// </summary>
public class TipObjective
{
    public Tip tip { get; private set; }
    public TipObjectiveDefinition definition { get; private set; }
    public Objective objective { get; private set; }

    public bool complete { get; private set; }

    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }

    public TipObjective(Tip tip, TipObjectiveDefinition definition)
    {
        this.tip = tip;
        this.definition = definition;

        objective = new Objective(tip.objective, Manager<InputManager>.Instance.InsertKeys(definition.caption), Manager<InputManager>.Instance.InsertKeys(definition.details), definition.optional, complete: false, firstTime: true);
        objective.SetHighlights(definition.highlights);
        objective.SetWantsVisible(true);

        Update();
    }

    public TipObjective(OctSaveInitializer initializer)
    {
    }

    public void PostLoad()
    {
        if (!destroyed)
        {
        objective = new Objective(tip.objective, Manager<InputManager>.Instance.InsertKeys(definition.caption), Manager<InputManager>.Instance.InsertKeys(definition.details), definition.optional, complete: false, firstTime: true);
        objective.SetHighlights(definition.highlights);
        objective.SetWantsVisible(true);
        }
    }

    public void Update()
    {
        complete = definition.Completed(Manager<TipsManager>.Instance.context) > 0.0f;

        if (objective != null)
        {
            objective.SetComplete(complete); 
        }
    }

    protected virtual void Destroyed()
    {
        if (objective != null)
        {
            objective.FadeOutAndDestroy();
            objective = null;
        }

        destroyed = true;
    }

    public void Destroy()
    {
        if (destroying)
        {
            return;
        }
        destroying = true;
        Destroyed();
    }


}
