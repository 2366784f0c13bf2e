/*
 * Live, on-screen instance of a TipDefinition. The constructor builds a top-level Objective from
 * the definition, adds one TipObjective per objective definition, registers itself as
 * TipsManager's current tip and opens a 300-second real-time window for progress. TipsManager.Tick
 * calls Update each tick. Update refreshes the child objectives, derives completion from the
 * non-optional ones, and asks the manager to cool the tip down when progress stalls. Destroy tears
 * everything down exactly once, and PostLoad rebuilds the UI objectives after a save is loaded.
 */
using System.Collections.Generic;

public class Tip
{
    public TipDefinition definition { get; private set; }
    public Objective objective { get; private set; }
    public List<TipObjective> objectives { get; private set; } = new List<TipObjective>();
    public double coolDownAfter { get; private set; }
    public bool complete { get; private set; }

    public bool destroying { get; private set; }
    public bool destroyed { get; private set; }

    public Tip(TipDefinition definition)
    {
        this.definition = definition;

        // firstTime is true only while the manager has no record of this definition having been
        // shown.
        objective = new Objective(null, definition.caption, definition.details, false, false, firstTime:!Manager<TipsManager>.Instance.HaveShown(definition));
        objective.SetWantsVisible(true);

        // When the objective is shown, Shown marks the definition as shown in the manager and runs
        // the definition's shown operations.
        objective.AddOnShow(Shown);

        foreach (TipObjectiveDefinition objDef in definition.objectives)
        {
            objectives.Add(new TipObjective(this, objDef));
        }

        // TipsManager.Tick sees the tip as current from this point, so callers do not assign it
        // themselves.
        Manager<TipsManager>.Instance.SetCurrentTip(this);
        // Progress deadline, for example a tip created at 1000 real seconds must show progress
        // before 1300.
        coolDownAfter = Manager<TimeManager>.Instance.realtimeSeconds + 300.0;
    }

    /// <summary>
    /// Performs no initialisation, so definition and objectives must be populated before PostLoad
    /// reads them.
    /// </summary>
    public Tip(OctSaveInitializer initializer)
    {
    }

    public void PostLoad()
    {
        // A tip that was destroyed before saving gets no UI again.
        if (!destroyed)
        {
        objective = new Objective(null, definition.caption, definition.details, false, false, firstTime:true);
        objective.SetWantsVisible(true);

        foreach (TipObjective obj in objectives)
        {
            obj.PostLoad();
        }
        }
    }

    void Shown()
    {
        Manager<TipsManager>.Instance.Shown(definition);
        definition.Shown();
    }

    public void Update()
    {
        bool changed = false;

        // complete starts true and is ANDed with each non-optional objective, so a tip whose
        // objectives are all optional, or that has none, counts as complete.
        complete = true;
        foreach (TipObjective obj in objectives)
        {
            bool lastComplete = obj.objective.complete;

            obj.Update();


            if (!obj.definition.optional)
            {
                complete &= obj.objective.complete;
            }

            // Any objective flipping state in either direction counts as progress and resets the
            // deadline below.
            if (obj.objective.complete != lastComplete)
            {
                changed = true;
            }
        }
        objective.SetComplete(complete);

        // Critical tips never cool down. Otherwise, if no objective changes for 300 real seconds,
        // the manager puts the definition into cooldown, which keeps it out of selection so Tick
        // replaces it.
        if (!complete && !definition.critical)
        {
            if (changed)
            {
                coolDownAfter = Manager<TimeManager>.Instance.realtimeSeconds + 300.0;
            }

            if (Manager<TimeManager>.Instance.realtimeSeconds > coolDownAfter)
            {
                Manager<TipsManager>.Instance.CoolDown(definition);
            }
        }
    }

    protected virtual void Destroyed()
    {
        if (objective != null)
        {
            objective.FadeOutAndDestroy();
            objective = null;
        }

        foreach (TipObjective obj in objectives)
        {
            obj.Destroy();
        }

        // Clearing the manager's current tip lets TipsManager.Tick start a new one.
        Manager<TipsManager>.Instance.SetCurrentTip(null);

        destroyed = true;
    }

    public void Destroy()
    {
        // The destroying flag makes repeated Destroy calls no-ops.
        if (destroying)
        {
            return;
        }
        destroying = true;
        Destroyed();
    }


}
