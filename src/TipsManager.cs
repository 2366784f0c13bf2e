/*
 * Tracks per-tip progress and chooses which tip is on screen. Each Tick, unless a cinematic, menu,
 * intro or non-Playing state blocks it, the manager updates the current tip and then walks the
 * definitions in Order-sorted order. Definitions whose non-optional objectives are met fire their
 * unlock, shown and complete hooks. Locked definitions unlock when the product of their unlock
 * scores is positive. Unlocked definitions get a relevance score, and the most relevant one that
 * is out of cooldown becomes the candidate. The current tip is replaced when it is not the
 * candidate, and a new tip starts only after nextTip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct TipActionInfo
{
    public int count;
}

/// <summary>
/// Value type: edits to a local copy only take effect once written back into infos, which is why
/// the code keeps reassigning infos[def].
/// </summary>
public struct TipInfo
{
    public bool complete;
    public bool unlocked;
    public float relevance;
    public double coolDown;
    public int cooldowns;
    public bool shown;
}

public class TipsManager : Manager<TipsManager>
{
    public const int DisplayedTips = 10;

    Dictionary<string, TipActionInfo> actions = new Dictionary<string, TipActionInfo>();
    Dictionary<TipDefinition, TipInfo> infos = new Dictionary<TipDefinition, TipInfo>();

    /// <summary>
    /// Real-time moment before which no new tip may start; it is pushed 15 seconds ahead after a
    /// load with no current tip and after each completion.
    /// </summary>
    [OctSaveIgnoreField]
    public double nextTip;

    [field: OctSaveIgnoreField]
    public OctScriptContext context { get; private set; } = new OctScriptContext();
    public Tip currentTip { get; private set; }

    public void SetCurrentTip(Tip tip)
    {
        currentTip = tip;
    }

    /// <summary>
    /// Linear scan by id over the registered definitions; returns null when nothing matches.
    /// </summary>
    public TipDefinition GetDefinition(string id)
    {
        foreach(TipDefinition def in defs)
        {
            if (def.id == id)
            {
                return def;
            }
        }
        return null;
    }

    public void PerformedAction(string action)
    {
        // Null actions are ignored; the first performance stores a count of 1, and each later one
        // adds 1.
        if (action == null)
        {
            return;
        }

        TipActionInfo info;

        if (actions.TryGetValue(action, out info))
        {
            info.count++;
            actions[action] = info;
        }
        else
        {
            info = new TipActionInfo();
            info.count = 1;
            actions[action] = info;
        }
    }

    /// <summary>
    /// Entries are only ever created with a count of 1, so key presence is equivalent to a count of
    /// at least 1.
    /// </summary>
    public bool HasActionBeenPerformed(string action)
    {
        return actions.ContainsKey(action);
    }

    public int ActionPerformedCount(string action)
    {
        TipActionInfo info;

        if (actions.TryGetValue(action, out info))
        {
            return info.count;
        }

        return 0;
    }

    public bool IsComplete(string id)
    {
        TipDefinition def = GetDefinition(id);

        if (def != null)
        {
            return IsComplete(def);
        }

        return false;
    }

    public bool IsComplete(TipDefinition def)
    {
        TipInfo info;

        if (infos.TryGetValue(def, out info))
        {
            return info.complete;
        }

        return false;
    }

    /// <summary>
    /// Exponential backoff of 900 * 2^n seconds. At 1000 real seconds with no earlier cooldowns,
    /// the definition is blocked until 1900; a second cooldown would last 1800 seconds, and a third
    /// 3600.
    /// </summary>
    public void CoolDown(TipDefinition def)
    {
        TipInfo info;

        if (infos.TryGetValue(def, out info))
        {
            info.coolDown = Manager<TimeManager>.Instance.realtimeSeconds + 900f * UnityEngine.Mathf.Pow(2, info.cooldowns);
            info.cooldowns++;
            infos[def] = info;
        }
    }

    public bool HaveShown(TipDefinition def)
    {
        TipInfo info;

        if (infos.TryGetValue(def, out info))
        {
            return info.shown;
        }

        return false;
    }

    /// <summary>
    /// Only definitions that already have an info entry are updated; ResetGame and PostLoad create
    /// those entries.
    /// </summary>
    public void Shown(TipDefinition def)
    {
        TipInfo info;

        if (infos.TryGetValue(def, out info))
        {
            info.shown = true;
            infos[def] = info;
        }
    }


    [OctSaveIgnoreField]
    List<TipDefinition> defs = new List<TipDefinition>();

    public void AddDefinition(TipDefinition def)
    {
        defs.Add(def);
    }

    public override void BeginInitialization()
    {
        base.BeginInitialization();

        // Ascending Order puts definitions with lower DaysPassed thresholds first, which also
        // decides ties in Tick's selection.
        defs.Sort(delegate (TipDefinition a, TipDefinition b) {
            return a.Order().CompareTo(b.Order());
        });
    }

    public override void ResetGame()
    {
        base.ResetGame();

        nextTip = 0.0;
        actions.Clear();

        // Destroying the tip also clears currentTip through Tip's teardown.
        if (currentTip != null)
        {
            currentTip.Destroy();
        }

        foreach(TipDefinition def in defs)
        {
            // A fresh TipInfo resets completion, unlock, relevance, cooldown and shown state for
            // every definition.
            infos[def] = new TipInfo();
        }
    }

    public void ResetTip()
    {
        if (currentTip != null)
        {
            currentTip.Destroy();
        }
    }

    public override void PostLoad()
    {
        base.PostLoad();

        foreach (TipDefinition def in defs)
        {
            // Adds entries for definitions that have no entry yet, so Tick's direct infos[def]
            // lookup does not throw.
            if (!infos.ContainsKey(def))
            {
                infos[def] = new TipInfo();
            }
        }

        if (currentTip != null)
        {
            currentTip.PostLoad();
        }
        else
        {
            // With no tip to restore, the manager waits 15 real seconds before starting one.
            nextTip = Manager<TimeManager>.Instance.realtimeSeconds + 15.0;
        }
    }

    public override void Tick(float dt)
    {
        base.Tick(dt);

        if (Manager<CameraManager>.Instance.cinematic)
        {
            return;
        }

        if (ManagerBehavior.Instance.state != ManagerBehavior.GameState.Playing)
        {
            return;
        }

        if (ManagerBehavior.Instance.isMainMenu)
        {
            return;
        }

        if (ManagerBehavior.Instance.isIntro)
        {
            return;
        }

        if (currentTip != null)
        {
            currentTip.Update();
        }

        TipDefinition maxDef = null;
        float max = 0;

        foreach (TipDefinition def in defs)
        {
            // The indexer throws for a definition without an entry, so ResetGame or PostLoad must
            // have run first.
            TipInfo info = infos[def];

            if (!info.complete)
            {
                info.complete = true;
                foreach(TipObjectiveDefinition tod in def.objectives)
                {
                    if (!tod.optional && tod.Completed(context) == 0)
                    {
                        info.complete = false;
                        break;
                    }
                }

                if (info.complete)
                {
                    info.complete = true;
                    infos[def] = info;

                    if (!info.unlocked)
                    {
                        info.unlocked = true;
                        infos[def] = info;

                        def.Unlocked();
                    }

                    // Shown operations still run for a tip that completes before it is ever
                    // displayed.
                    if (!info.shown)
                    {
                        info.shown = true;
                        def.Shown();
                    }

                    def.Complete();

                    nextTip = Manager<TimeManager>.Instance.realtimeSeconds + 15.0;
                }
                else
                {
                    if (!info.unlocked)
                    {
                        // Product of the unlock scores: any zero keeps the definition locked, and
                        // an empty list unlocks it immediately.
                        float score = 1.0f;

                        foreach(OctScriptCondition condition in def.unlockConditions)
                        {
                            score *= condition.Score(context);
                        }

                        if (score > 0)
                        {
                            info.unlocked = true;
                            infos[def] = info;

                            def.Unlocked();
                        }
                        else
                        {
                            info.relevance = 0;
                        }
                    }

                    if (info.unlocked)
                    {
                        float lastRelevance = info.relevance;
                        // Relevance is recomputed from 1 each tick, and the Relevant hook fires
                        // only on a transition from 0 to a positive value.
                        info.relevance = 1f;
                        
                        foreach(OctScriptCondition condition in def.relevantConditions)
                        {
                            info.relevance *= condition.Score(context);
                        }

                        infos[def] = info;

                        if (lastRelevance == 0 && info.relevance > 0f)
                        {
                            def.Relevant();
                        }

                        // The strict comparison against a max that starts at 0 means zero
                        // relevance is never chosen and ties keep the earliest definition in
                        // sorted order; the cooldown time must also have passed.
                        if (info.relevance > max && (Manager<TimeManager>.Instance.realtimeSeconds > info.coolDown))
                        {
                            maxDef = def;
                            max = info.relevance;
                        }
                    }
                }
            }
        }

        // This also removes the current tip when no candidate exists, for example because its
        // definition completed or went into cooldown.
        if (currentTip != null && currentTip.definition != maxDef)
        {
            currentTip.Destroy();
        }

        if (currentTip == null && maxDef != null
            && Manager<TimeManager>.Instance.realtimeSeconds > nextTip)
        {
            // The Tip constructor registers itself as the current tip, so the result is not stored
            // here.
            new Tip(maxDef);
        }
    }
}
